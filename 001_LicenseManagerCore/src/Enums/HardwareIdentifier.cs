/*
 * Bit flags for hardware sources that can be combined; All covers five of them and leaves out
 * Volume, Ip and MachineId.
 */
using System;

namespace LicenseManager.Core.Enums;

[Flags]
public enum HardwareIdentifier
{
    None       = 0,
    Cpu        = 1 << 0,
    Motherboard= 1 << 1,
    Hdd        = 1 << 2,
    Mac        = 1 << 3,
    Bios       = 1 << 4,
    Volume     = 1 << 5,
    Ip         = 1 << 6,
    MachineId  = 1 << 7,
    All        = Cpu | Motherboard | Hdd | Mac | Bios
}
