namespace Evvovik.DataProcessing.Plugins.DiaphragmCorrector
{
    public partial class DiaphragmCorrectorWrapper
    {
        /// <summary>
        /// Creates the native corrector, which the handle frees on Dispose.
        /// </summary>
        public unsafe DiaphragmCorrectorWrapper()
        {
            m_spDiaphragmCorrectorNative = new NativeHandle();
            m_spDiaphragmCorrectorNative.Attach(NativeMethods.NewCorrector());
        }

        /// <summary>
        /// Drops the profile the wrapper holds; Dispose releases the native corrector after it.
        /// </summary>
        private void cleanUp()
        {
            m_Profile = null;
        }
    }
}
