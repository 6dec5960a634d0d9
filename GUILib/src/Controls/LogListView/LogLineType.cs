/*
 * Each value is a distinct bit, so types can be OR-combined; no member is zero.
 */
using System;

namespace GUILib.Controls.LogListView
{
    [Flags]
    public enum LogLineType
    { 
        Error = 0x01,
        Warning = 0x02,
        Message = 0x4
    }
}
