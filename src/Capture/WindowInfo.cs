using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using Glimp.Native;
using static Glimp.Native.NativeMethods;

namespace Glimp.Capture;

/// <summary>A visible top-level window.</summary>
public sealed record WindowInfo(nint Handle, Rectangle Bounds, string Title);
