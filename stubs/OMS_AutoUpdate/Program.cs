// Plain stand-in for the updater program that OMS_AutoSelfUpdate starts at the hand-off.
// It only leaves a trace that it ran: a line in OMS_AutoUpdate.log in its working folder.
using System;
using System.IO;

class Program
{
	static void Main()
	{
		File.AppendAllText("OMS_AutoUpdate.log", "OMS_AutoUpdate ran " + DateTime.Now + Environment.NewLine);
	}
}
