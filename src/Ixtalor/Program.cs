/*
 * Declares the STA entry point, which fills the agent profile from App.config and runs the main window.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using HouseClient;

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
            HouseGlobal.CurrentUser = new UserInfo
            {
                DisplayName = ConfigurationManager.AppSettings["DisplayName"],
                Mobile = ConfigurationManager.AppSettings["Mobile"],
                OICQ = ConfigurationManager.AppSettings["OICQ"],
                Email = ConfigurationManager.AppSettings["Email"]
            };
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
