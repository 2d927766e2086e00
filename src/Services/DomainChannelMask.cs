/*
 * Bit flags: each channel is a distinct power of two, so channels combine with |, and All sets all
 * six bits, 63.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>域强度作用的通道（可组合）。</summary>
    [Flags]
    internal enum DomainChannelMask
    {
        None = 0,
        Position = 1,
        Size = 2,
        Rotation2D = 4,
        Rotation3D = 8,
        Color = 16,
        BottomZ = 32,
        All = Position | Size | Rotation2D | Rotation3D | Color | BottomZ
    }
}
