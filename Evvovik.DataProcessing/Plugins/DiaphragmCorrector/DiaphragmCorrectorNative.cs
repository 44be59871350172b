using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Evvovik.DataProcessing.Plugins.DiaphragmCorrector
{
	/// <summary>
	/// NativeHandle passes its Size to Delete.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 120)]
	[NativeCppClass]
	internal struct DiaphragmCorrectorNative
	{
		private long _opaque;
	}
}
