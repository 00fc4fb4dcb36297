// Host example: plays EA's part for the add-in, and no more. It opens the model file named on the
// command line with the stand-in for EA's automation API (a new file gets the empty model), loads
// the add-in class Main and calls it as EA would, forwarding the diagram open and close events,
// then answers one JSON request per line of standard input with one line of reply.
using System;
using ModelQueries;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host <model.qea>");
    return 1;
}

var repository = new EA.Repository();
repository.OpenFile(args[0]);

var addIn = new Main();
addIn.EA_Connect(repository);
addIn.EA_FileOpen(repository);
repository.DiagramOpened += diagramId => addIn.EA_OnPostOpenDiagram(repository, diagramId);
repository.DiagramClosed += diagramId => addIn.EA_OnPostCloseDiagram(repository, diagramId);

string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine(addIn.Execute(line));
}
return 0;
