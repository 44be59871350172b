namespace Evvovik.DataProcessing.Tools.TrackDataStorage
{
    /// <summary>
    /// Program parameters of a recording's track.
    /// </summary>
    public class CProgPars
    {
        /// <summary>
        /// The sensor (track) a program records with: the cassette or a flat detector.
        /// </summary>
        public enum TRACKTYPE
        {
            VT_CASSETTE = 0,
            VT_FD = 1,
            VT_FD2 = 2
        }
    }
}
