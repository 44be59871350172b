namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A result of a component, e.g. an XML blob of a quality check.
    /// </summary>
    public class BasicResult<T> : BasicDPDataObject
    {
        public BasicResult(T data)
        {
            Data = data;
        }

        /// <summary>
        /// The result value.
        /// </summary>
        public T Data { get; set; }

        /// <summary>
        /// The blob itself when T is byte[], otherwise an empty array.
        /// </summary>
        public override byte[] GetDataAsByteArray()
        {
            return Data as byte[] ?? new byte[0];
        }
    }
}
