/*
 * Takes a JSON request string and routes it, by the part of its command before the first dot, to a
 * per-area command handler, returning that handler's string reply. The repository, TypeListState
 * and the error state are static and shared by every instance, so constructing a new EaReader
 * changes what all later requests see. Execute wraps ExecuteCore so that any exception becomes an
 * ErrorOccurred reply. ExecuteCore reads ActiveRepository, so a reader must be constructed before
 * Execute is called. ResolveAssembly serves assembly load requests from loaded assemblies or from
 * DLLs beside this one.
 */
using System;
using System.Reflection;
using System.IO;
using EA;

namespace ModelQueries
{
    internal class EaReader
    {
        /// <summary>
        /// Static, so every EaReader instance and every command handler shares the repository of
        /// the most recent construction.
        /// </summary>
        private static Repository repository = null;
        public static Repository ActiveRepository
        {
            get => repository;
            private set => repository = value;
        }
        public static string CachedText = "";
        private static bool resolverRegistered = false;

        /// <summary>
        /// Each construction resets TypeListState and swaps the active repository. The assembly
        /// resolver is hooked up only once per AppDomain, so repeated construction does not stack
        /// handlers.
        /// </summary>
        public EaReader(Repository rep)
        {
            ActiveRepository = rep;
            TypeListState.Reset();

            if (!resolverRegistered)
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
                resolverRegistered = true;
            }
        }

        /// <summary>
        /// Every failure is turned into an ErrorOccurred error string, so no exception ever
        /// reaches the caller. The error is cleared before it is set, so only this exception is
        /// reported.
        /// </summary>
        public string Execute(string data)
        {
            try
            {
                return ExecuteCore(data);
            }
            catch (Exception e)
            {
                Logger.WriteError("EAReader.Execute", e);
                ErrorMessages.ClearError();
                ErrorMessages.SetError(e);
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ErrorOccurred);
            }
        }

        // ---------------
        // private

        private string ExecuteCore(string data)
        {
            // If no repository has been set, reading LastUpdate throws NullReferenceException,
            // which Execute turns into an ErrorOccurred reply.
            TypeListState.SetType(ActiveRepository.LastUpdate);
            Logger.WriteFullLog("Received", data);
            // Clears any error left by an earlier request so it cannot appear in this reply.
            ErrorMessages.ClearError();

            JsonRequest json = new JsonRequest(data);
            if (json.HasError)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ParameterInvalid);
            }

            string command = json.GetCommand();
            if (command == "")
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ParameterInvalid);
            }

            // This command is matched whole, before the prefix dispatch below, and a successful
            // call replies with an empty string.
            if (command == "EAReader.SendOption")
            {
                ApplyOptions(json);
                return "";
            }

            // Only the text before the first dot is compared; for example "Element.Get" yields
            // "Element" and goes to ElementCommands.HandleElement, and a command with no dot, such
            // as "Diagram", is routed by its whole text.
            switch (command.Split('.')[0])
            {
                case "Diagram":
                    return DiagramCommands.Execute(json);
                case "Element":
                    return ElementCommands.HandleElement(json);
                case "Connector":
                    return ConnectorCommands.Execute(json);
                case "Package":
                    return PackageCommands.Execute(json);
                case "Message":
                    return MessageCommands.Execute(json);
                case "Model":
                    return ModelCommands.Execute(json);
                case "UI":
                    return UiCommandHandler.Execute(json);
                default:
                    Logger.WriteError("EAReader.Execute", "NotImplemented: " + command);
                    return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
            }
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // A name without a comma is not a full assembly display name, so it is declined;
            // returning null lets the runtime's normal failure handling continue.
            if (!args.Name.Contains(","))
            {
                return null;
            }

            string checkName = args.Name.Split(',')[0];

            // すでに読み込まれているか確認
            foreach (Assembly loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loadedAssembly.GetName().Name == checkName)
                {
                    return loadedAssembly;
                }
            }

            // DLLの存在するディレクトリを取得
            string currentDirectory = Path.GetDirectoryName(typeof(EaReader).Assembly.Location);
            // Without a directory there is nowhere to look for a local DLL, so the request is
            // declined.
            if (currentDirectory == null) 
            {
                return null;
            }

            //拡張子が付いていない前提。
            var filePath = Path.Combine(currentDirectory, checkName + ".dll");
            if (File.Exists(filePath))
            {
                try
                {
                    // A load failure is logged and turned into null, so no exception leaves the
                    // event handler.
                    Assembly loadAssembly = Assembly.LoadFrom(filePath);
                    Logger.WriteLog("MyResolveEventHandler", "Local file has been loaded: " + args.Name + " => " + loadAssembly.FullName);
                    return loadAssembly;
                }
                catch (Exception e)
                {
                    Logger.WriteLog("MyResolveEventHandler", "Failed to load the local file: " + filePath + " (" + e.Message + ")");
                    return null;
                }
            }

            // ローカルのファイルは見つからなかったら、EA標準のアセンブリの可能性もあるので、nullを返す
            Logger.WriteLog("MyResolveEventHandler", "Local file is not found: " + args.Name);
            return null;
        }

        /// <summary>
        /// Replace rewrites every occurrence, not only a leading prefix; with v true,
        /// "SysML1.4::Block" becomes "SysML1.5::Block", and with v false the reverse.
        /// </summary>
        public static string SwitchSysmlVersion(string sysml_id, bool v)
        {

            if (v) //sysml1.5
            {
                return sysml_id.Replace("SysML1.4::", "SysML1.5::");
            }
            else //SysML1.4
            {
                return sysml_id.Replace("SysML1.5::", "SysML1.4::");
            }
        }

        private static void ApplyOptions(JsonRequest json)
        {
            // A missing "modifiedInfoPath" is passed to ModifyLog.SetPath as an empty string
            // instead of null.
            ModifyLog.SetPath(json.GetString("modifiedInfoPath") ?? "");
        }

    }
}
