/*
 * Appends each message as its own line to log.txt, resolved against the process's current working
 * directory.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Privolio.Services.Logger
{
    public class Logger
    {
        private static readonly string filePath = "log.txt";

        public static void Log(string message)
        {
            File.AppendAllText(filePath, message + Environment.NewLine);
        }
    }
}
