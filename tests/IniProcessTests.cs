/*
 * Checks IniProcess on a fresh temporary file in a single test. It covers reading missing files,
 * sections and keys as empty strings. It also checks in-place updates and inserts into a section
 * that ends the file. Finally it confirms that hand-spaced lines are read trimmed but written back
 * unchanged.
 */
using System;
using System.IO;
using OMS_AutoSelfUpdate;
using Xunit;

public class IniProcessTests
{
	[Fact]
	public void ReadsMissingAsEmptyAndWritesKeepingOtherKeysAndSections()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
		IniProcess ini = new IniProcess();
		try
		{
			Assert.Equal("", ini.IniReadValue("VersionAutoUpdate", "a.dll", path));

			ini.IniWriteValue("VersionAutoUpdate", "a.dll", "1", path);
			ini.IniWriteValue("VersionAutoUpdate", "b.dll", "2", path);
			// A hand-written entry with spaces around '='.
			File.AppendAllText(path, "[Other]\r\na.dll = 9\r\n");
			Assert.Equal("", ini.IniReadValue("Missing", "a.dll", path));
			Assert.Equal("", ini.IniReadValue("VersionAutoUpdate", "c.dll", path));

			ini.IniWriteValue("VersionAutoUpdate", "a.dll", "3", path);
			// Lands after "a.dll = 9", the last entry of [Other].
			ini.IniWriteValue("Other", "c.dll", "4", path);

			Assert.Equal("3", ini.IniReadValue("VersionAutoUpdate", "a.dll", path));
			Assert.Equal("9", ini.IniReadValue("Other", "a.dll", path));
			// "a.dll=3" keeps its original position, and "a.dll = 9" keeps its spacing.
			Assert.Equal(new[] { "[VersionAutoUpdate]", "a.dll=3", "b.dll=2", "[Other]", "a.dll = 9", "c.dll=4" }, File.ReadAllLines(path));
		}
		finally
		{
			File.Delete(path);
		}
	}
}
