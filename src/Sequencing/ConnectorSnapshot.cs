/*
 * Copies a sequence-message connector into a plain object when it is constructed. The frame comes
 * from the connector's end points, the flags are parsed from MiscData, and the parameters and
 * return value come from a style string. The name is cut at the first '(', and the linked
 * operation's ID is looked up by SQL. No reference to the connector is kept afterwards.
 */
using EA;

namespace Sequencing
{
    class ConnectorSnapshot : DiagramItem
    {
        private readonly int connectorId;
        private readonly string messageName;
        private string returnValue;
        private int clientId;
        private int supplierId;
        private bool isFlagged;
        private bool isAsynchronous;
        private int sequenceNo;
        private string parameters;
        private string notes;
        private int operationId;
        public int ConnectorId { get { return connectorId; } }

        public string MessageName { get { return messageName; } }

        public string ReturnValue
        {
            get { return returnValue; }
            set { returnValue = value; }
        }

        public int ClientId
        {
            get { return clientId; }
            set { clientId = value; }
        }

        public int SupplierId
        {
            get { return supplierId; }
            set { supplierId = value; }
        }

        public bool IsFlagged
        {
            get { return isFlagged; }
            set { isFlagged = value; }
        }

        public bool IsAsynchronous
        {
            get { return isAsynchronous; }
            set { isAsynchronous = value; }
        }

        public int SequenceNo
        {
            get { return sequenceNo; }
            set { sequenceNo = value; }
        }

        public string Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public int OperationId
        {
            get { return operationId; }
            set { operationId = value; }
        }

        public ConnectorSnapshot(Connector connector)
        {
            returnValue = "";
            Frame.CopyFrom(connector);
            connectorId = connector.ConnectorID;
            messageName = connector.Name;
            ClientId = connector.ClientID;
            SupplierId = connector.SupplierID;
            // Only the exact text "1" sets the flag; any other value leaves it false.
            IsFlagged = connector.MiscData[3] == "1";
            IsAsynchronous = connector.MiscData[0].Contains("Asynchronous");
            SequenceNo = connector.SequenceNo;
            Parameters = GetStyleValue(connector, "paramsDlg");
            ReturnValue = GetStyleValue(connector, "retval");
            Notes = connector.Notes;
            // A name such as "send(a, b)" is stored as "send".
            if (MessageName.Contains("("))
            {
                messageName = MessageName.Substring(0, MessageName.IndexOf("("));
            }
            // The query matches a connector tag named operation_guid whose value equals an
            // operation's GUID, and filters the tags by this connector's ID.
            ModelQueries.SqlQueryResult result = new ModelQueries.SqlQueryResult(string.Format("SELECT op.OperationID FROM t_operation op, t_connectorTag ct WHERE op.ea_guid = ct.[Value] AND ct.[Property] = 'operation_guid' AND ElementID = {0}", connector.ConnectorID));
            // When no row is found, OperationId keeps its default of 0.
            if (result.HasRows())
            {
                // int.Parse throws if the result's text is not a plain integer.
                this.OperationId = int.Parse(result.ToString());
            }
        }

        /// <summary>
        /// connector.MiscData[1] is read as ';'-separated key=value pairs; pairs without '=' are ignored and
        /// the first matching key wins.
        /// </summary>
        private string GetStyleValue(Connector connector, string key)
        {
            foreach (string pair in connector.MiscData[1].Split(';'))
            {
                if (pair.Contains("="))
                {
                    if (pair.Split('=')[0] == key)
                    {
                        // For "retval=int" this returns "int". A value that itself contains '=' is
                        // cut there, so "k=a=b" yields "a".
                        return pair.Split('=')[1];
                    }
                }
            }
            // A missing key gives an empty string, so Parameters and ReturnValue are never set
            // from a missing key.
            return "";
        }
    }
}
