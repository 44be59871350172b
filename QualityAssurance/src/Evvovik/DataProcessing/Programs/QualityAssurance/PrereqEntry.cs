namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    using Evvovik.DataProcessing.Base.DataTypes;
    using System.IO;

    /// <summary>
    /// Class PrereqEntry.
    /// </summary>
    public class PrereqEntry
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="PrereqEntry" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="path">The path.</param>
        /// <param name="isFile">if set to <c>true</c> [is file].</param>
        public PrereqEntry(string name, string path, bool isFile = true)
        {
            Name = name;
            if (isFile)
            {
                // The whole file is read into memory when the entry is constructed. A missing or
                // unreadable path throws here.
                Data = File.ReadAllBytes(path);
            }
            else
            {
                // When isFile is false, the path string itself is stored as Data. Consumers must
                // therefore check the runtime type of Data, which can be byte[], string or
                // DeviceCalibrationFile.
                Data = path;
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PrereqEntry" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="devCalibFile">The development calib file.</param>
        public PrereqEntry(string name, DeviceCalibrationFile devCalibFile)
        {
            Name = name;
            Data = devCalibFile;
        }


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public object Data { get; set; }
    }
}
