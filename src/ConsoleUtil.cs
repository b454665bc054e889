/*
 * Console helpers that write colored text and restore the previous foreground color afterwards,
 * plus an arrow-key menu. The menu adds its row count to Program.TemporaryHeight while shown and
 * erases itself when done.
 */
using System;

namespace garmetra
{
    public static class ConsoleUtil
    {
        public static void WriteColoredLine(string line, ConsoleColor color)
        {
            var foreground = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(line);
            Console.ForegroundColor = foreground;
        }
        public static void WriteColored(string text, ConsoleColor color)
        {
            // Null or empty text writes nothing and leaves the colors untouched.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var foreground = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = foreground;
        }
        public static void WriteInfoMessage(string open, object val, string close)
        {
            WriteColored(open, ConsoleColor.DarkGray);
            // val must not be null, since ToString is called on it.
            WriteColored(val.ToString(), ConsoleColor.DarkYellow);
            WriteColored(close, ConsoleColor.DarkGray);
        }

        /// <summary>
        /// Writes twice the window width of spaces for each requested line, starting at column 0 of
        /// cursorOffset, then puts the cursor back at that row.
        /// </summary>
        public static void ClearRegion(int cursorOffset, int lines)
        {
            Console.SetCursorPosition(0, cursorOffset);
            for (var i = 0; i < lines; i++)
            {
                Console.Write(new string(' ', Console.WindowWidth * 2));
            }
            Console.SetCursorPosition(0, cursorOffset);
        }

        /// <summary>
        /// Returns the chosen index, or -1 when Escape is allowed and pressed. Up and Down move the
        /// selection, clamped to 0 and choices.Length - 1; startPos itself is not clamped. The
        /// finally block erases the menu rows, so the cursor ends at the menu's first row.
        /// </summary>
        public static int ReadMenuChoice(int startPos, bool allowEscape, params string[] choices)
        {
            Program.TemporaryHeight += choices.Length;
            var cursorOffset = Console.CursorTop;
            var pos = startPos;
            Console.CursorVisible = false;
            try
            {
                RenderMenu(cursorOffset, pos, choices);
                while (true)
                {
                    var key = Console.ReadKey(true);
                    if (allowEscape && key.Key == ConsoleKey.Escape)
                    {
                        pos = -1;
                        break;
                    }
                    if (key.Key == ConsoleKey.Enter)
                    {
                        break;
                    }

                    if (key.Key == ConsoleKey.UpArrow)
                    {
                        pos--;
                        if (pos < 0)
                        {
                            pos = 0;
                        }
                        RenderMenu(cursorOffset, pos, choices);
                    }
                    else if (key.Key == ConsoleKey.DownArrow)
                    {
                        pos++;
                        if (pos >= choices.Length)
                        {
                            pos = choices.Length - 1;
                        }
                        RenderMenu(cursorOffset, pos, choices);
                    }
                }

                // This position is replaced by the ClearRegion call in the finally block, which
                // runs before the caller resumes.
                Console.SetCursorPosition(0, cursorOffset + choices.Length);
                return pos;
            }
            finally
            {
                ClearRegion(cursorOffset, choices.Length);
                Console.CursorVisible = true;
                Program.TemporaryHeight -= choices.Length;
            }
        }
        /// <summary>
        /// Redraws every choice from cursorOffset, highlighting the one at pos, and resets the
        /// colors after each line so the highlight does not spread. The cursor is left on the
        /// selected row.
        /// </summary>
        private static void RenderMenu(int cursorOffset, int pos, string[] choices)
        {
            Console.SetCursorPosition(0, cursorOffset);
            for (var i = 0; i < choices.Length; i++)
            {
                if (i == pos)
                {
                    Console.BackgroundColor = ConsoleColor.Gray;
                    Console.ForegroundColor = ConsoleColor.DarkBlue;
                }

                Console.WriteLine(choices[i]);
                Console.ResetColor();
            }
            Console.SetCursorPosition(0, cursorOffset + pos);
        }
    }
}
