using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Controls{sealed class SpanHelpers{internal static ReadOnlySpan<TTo>AsReadOnlySpan<TFrom,TTo>(in TFrom buffer,int count){return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom,TTo>(ref Unsafe.AsRef(in buffer)),count);}internal static ref TTo GetRefAt<TFrom,TTo>(ref TFrom source,int index){return ref Unsafe.Add<TTo>(ref Unsafe.As<TFrom,TTo>(ref source),index);}}}
