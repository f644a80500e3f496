// Stand-in for Unity's immediate-mode GUI: the console is the screen. A frame that draws other things
// than the frame before prints each label as "GUI: text" and each button as "GUI: [text]"; each line
// read from standard input presses the next button drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class GUI
    {
        private static List<string> _lastFrame = new List<string>();
        private static List<string> _frame = new List<string>();
        private static bool _buttonDrawn = false;
        private static int _presses = 0;
        internal static volatile bool _inputEnded = false;

        internal static void ReadPresses()
        {
            Thread reader = new Thread(() =>
            {
                while (null != Console.In.ReadLine())
                    Interlocked.Increment(ref _presses);
                _inputEnded = true;
            });
            reader.IsBackground = true;
            reader.Start();
        }

        internal static void BeginFrame()
        {
            _frame = new List<string>();
            _buttonDrawn = false;
        }

        // Prints the frame when it differs from the one before; true when it drew a button.
        internal static bool EndFrame()
        {
            if (!_frame.SequenceEqual(_lastFrame))
            {
                foreach (string line in _frame)
                    Console.WriteLine("GUI: " + line);
            }
            _lastFrame = _frame;
            return _buttonDrawn;
        }

        public static void Label(Rect position, string text)
        {
            _frame.Add(text);
        }

        public static bool Button(Rect position, string text)
        {
            _frame.Add(string.Format("[{0}]", text));
            _buttonDrawn = true;
            if (0 < Volatile.Read(ref _presses))
            {
                Interlocked.Decrement(ref _presses);
                return true;
            }
            return false;
        }
    }
}
