/*
 * Writes text to the console in a chosen foreground color, then restores the color that was set
 * before, so later output keeps its earlier color.
 */
using System;

namespace Gen4FirmwareLoader
{
    class ConsoleUtilities
    {

        public static void ConsoleWrite(string text, ConsoleColor color)
        {

            ConsoleColor previousColor = Console.ForegroundColor;

            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = previousColor;

        }

        public static void ConsoleWriteLine(string text, ConsoleColor color)
        {
            ConsoleWrite(text + Environment.NewLine, color);
        }

    }

}
