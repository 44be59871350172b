using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Evvovik.DataProcessing.Plugins.DiaphragmCorrector
{
	/// <summary>
	/// Size must equal the 120 bytes NativeHandle passes to Delete.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 120)]
	[NativeCppClass]
	internal struct DiaphragmCorrectorNative
	{
		private long _opaque;
	}
}
