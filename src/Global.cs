/*
 * Holds one shared logger that appends to WelnoDor.log beside the program.
 */
using System;
using System.IO;

namespace WelnoDor
{
    public class Global
    {
        public static TextLogger.clsLog logData = new TextLogger.clsLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelnoDor.log"));
    }
}
