namespace Evvovik.DataProcessing.Server.DPManager
{
    /// <summary>
    /// An order to process data with a chain: its identifier and the chain file (a path, or the
    /// chain XML itself when chainIsXml is true).
    /// </summary>
    public class DPFileOrder
    {
        public DPFileOrder(string uid, string chain, bool chainIsXml)
        {
            UID = uid;
            Chain = chain;
            ChainIsXml = chainIsXml;
        }

        public string UID { get; private set; }

        public string Chain { get; private set; }

        public bool ChainIsXml { get; private set; }
    }

    /// <summary>The kind of a data package sent to the host.</summary>
    public enum PackageType
    {
        /// <summary>A raw input file's bytes, handed to the chain starts as byte[].</summary>
        InputV1
    }
}
