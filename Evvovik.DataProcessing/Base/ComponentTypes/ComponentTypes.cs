using System;
using System.Xml.Linq;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;

namespace Evvovik.DataProcessing.Base.ComponentTypes
{
    /// <summary>
    /// A data processing component as the host sees it.
    /// </summary>
    public interface IDPComponent
    {
        string Name { get; }

        void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData);

        void ProcessDataObject(IDPComponent caller, object dataObject);

        void DataComplete(IDPComponent caller);

        void Release();

        void Stop();
    }

    /// <summary>A component that corrects or converts the objects passing through it.</summary>
    public interface ICorrector : IDPComponent
    {
    }

    /// <summary>A reconstruction unit: projections in, a volume out.</summary>
    public interface IRCU : IDPComponent
    {
    }

    /// <summary>A component whose results leave the chain as data blobs.</summary>
    public interface IDataSink : IDPComponent
    {
    }

    /// <summary>A component that extracts values from the data.</summary>
    public interface IExtractor : IDPComponent
    {
    }

    /// <summary>A component that filters a reconstructed volume.</summary>
    public interface IPostFilter : IDPComponent
    {
    }

    /// <summary>
    /// Marks a class as a loadable data processing component.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DPComponentAttribute : Attribute
    {
        public Type ComponentType { get; set; }

        public int ReqVersion { get; set; }

        public bool OverwritesInput { get; set; }
    }

    /// <summary>
    /// What <c>BasicDPComponent{T}</c> does with an incoming object. The spellings the components
    /// use are aliases of three values.
    /// </summary>
    public enum FilterDataObjectResultType
    {
        /// <summary>Process the object.</summary>
        Process = 0,
        OK = Process,
        Accept = Process,
        Handle = Process,
        AcceptForProcessing = Process,

        /// <summary>Forward the object unchanged.</summary>
        Ignore = 1,
        ForwardImmediately = Ignore,

        /// <summary>Drop the object.</summary>
        Drop = 2,
        Reject = Drop
    }

    /// <summary>
    /// The kind of a data blob a sink makes available.
    /// </summary>
    public enum DataObjectResultType
    {
        Updated,
        New,
        IAjatFrame
    }
}
