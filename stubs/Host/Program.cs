/*
 * Stand-in for the DalleRex host program: its entry point. The database folder is the one the
 * DataBase plug-in keeps in the registry, or the first argument when one is given.
 */
using System;
using System.Windows.Forms;
using DalleRex.DataBaseLibrary;

namespace DalleRex.Host
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] a_strArgs)
        {
            Application.EnableVisualStyles();
            DataBase objDataBase = a_strArgs.Length > 0 ? new DataBase(a_strArgs[0]) : new DataBase();
            Application.Run(new MainForm(objDataBase));
        }
    }
}
