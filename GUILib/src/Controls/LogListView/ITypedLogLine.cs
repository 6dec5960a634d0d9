/*
 * Lets a log line report its LogLineType, which may combine several flags.
 */
using System;

namespace GUILib.Controls.LogListView
{
    public interface ITypedLogLine
    {
        LogLineType Type { get; }
    }
}
