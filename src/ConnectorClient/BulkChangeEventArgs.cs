using System;

namespace Scada.WebEngine.ConnectorClient
{
    public enum BulkChangeDataType
    {
        Undefined = 0,
        Double = 1,
        String = 2,
    };

    /// <summary>
    /// Serves the change events of variables
    /// </summary>
    public class BulkChangeEventArgs : EventArgs
    {

        /// <summary>
        /// changed Variable Name
        /// </summary>
        public string VariableName { set; get; }

        /// <summary>
        /// value of the Status Bits
        /// </summary>
        public ulong StatusBits { set; get; }

        /// <summary>
        /// The timestamp of the change event
        /// </summary>
        public DateTime Timestamp { set; get; }

        /// <summary>
        /// Typ of the Data
        /// </summary>
        public BulkChangeDataType Datatype { set; get; }

        /// <summary>
        /// Data if it is a double value
        /// </summary>
        public double DoubleData { set; get; }

        /// <summary>
        /// Data if it is string value
        /// </summary>
        public string StringData { set; get; }
    }
}
