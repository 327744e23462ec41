/*
 * Defines touch actions as bit flags, each action on its own bit from 0 to 14, so several can be
 * combined in one value and tested with a mask, with None as zero.
 */
using System;

namespace TorbeDor
{
    [Flags]
    internal enum TouchAction
    {
        None = 0,
        Fire = 1 << 0,
        Aim = 1 << 1,
        Jump = 1 << 2,
        Stance = 1 << 3,
        Reload = 1 << 4,
        Bag = 1 << 5,
        Interact = 1 << 6,
        Cover = 1 << 7,
        Ability = 1 << 8,
        Sprint = 1 << 9,
        Scope = 1 << 10,
        Vehicle = 1 << 11,
        Break = 1 << 12,
        SawSide = 1 << 13,
        Menu = 1 << 14,
    }
}
