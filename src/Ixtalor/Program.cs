/*
 * Declares the STA entry point, whose Main has an empty body.
 */
using System;

namespace Ixtalor
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
        }
    }
}
