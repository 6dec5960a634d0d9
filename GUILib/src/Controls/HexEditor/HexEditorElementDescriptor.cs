/*
 * Describes one element of the hex editor: a start/end range in the hex view, a start/end range in
 * the data view, and a byte number, all fixed when it is built. The only value that can change
 * afterwards is the InProcess flag, which starts out false.
 */
namespace GUILib.Controls.HexEditor
{
    public class HexEditorElementDescriptor
    {
        private int __HexSelectionStart;
        private int __HexSelectionEnd;

        private int __DataSelectionStart;
        private int __DataSelectionEnd;

        private int __ByteNumber;

        /// <summary>
        /// This is the only mutable state, and the public InProcess property reads and writes it
        /// directly.
        /// </summary>
        private bool __InProcess;

        /// <summary>
        /// The values are stored as given. Nothing checks that a start lies before its end or that
        /// the byte number is in range.
        /// </summary>
        public HexEditorElementDescriptor(int hexSelectionStart, int hexSelectionEnd, int dataSelectionStart, int dataSelectionEnd, int byteNumber)
        {
            __HexSelectionStart = hexSelectionStart;
            __HexSelectionEnd = hexSelectionEnd;
            __DataSelectionStart = dataSelectionStart;
            __DataSelectionEnd = dataSelectionEnd;
            __ByteNumber = byteNumber;
            __InProcess = false;
        }

        public int HexSelectionStart
        {
            get { return __HexSelectionStart; }
        }
        public int HexSelectionEnd
        {
            get { return __HexSelectionEnd; }
        }

        public int DataSelectionStart
        {
            get { return __DataSelectionStart; }
        }
        public int DataSelectionEnd
        {
            get { return __DataSelectionEnd; }
        }

        public int ByteNumber
        {
            get { return __ByteNumber; }
        }

        public bool InProcess
        {
            get { return __InProcess; }
            set { __InProcess = value; }
        }
    }
}
