/*
 * Reads and writes single key=value entries of INI text through FindKey, which both methods share.
 * Each call rescans the whole file. Section and key names are trimmed and compared
 * case-insensitively. A write rewrites every line, keeping the other lines as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OMS_AutoSelfUpdate
{
	/// <summary>
	/// INI 파일의 값을 읽고 쓰는 클래스입니다.
	/// </summary>
	public class IniProcess
	{
		public string IniReadValue(string Section, string Key, string path)
		{
			// A missing file reads as an empty string, the same as a missing key.
			if (!File.Exists(path))
				return string.Empty;

			List<string> lines = new List<string>(File.ReadAllLines(path));
			int sectionEnd;
			int index = FindKey(lines, Section, Key, out sectionEnd);

			if (index < 0)
				return string.Empty;

			// The value is everything after the first '=', trimmed, so "a.dll = 9" yields "9".
			return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
		}

		public void IniWriteValue(string Section, string Key, string Value, string path)
		{
			List<string> lines = new List<string>();
			if (File.Exists(path))
				lines.AddRange(File.ReadAllLines(path));

			int sectionEnd;
			int index = FindKey(lines, Section, Key, out sectionEnd);

			if (index >= 0)
			{
				// An existing entry is replaced at its own position.
				lines[index] = Key + "=" + Value;
			}
			else if (sectionEnd >= 0)
			{
				// sectionEnd points just past the section's last entry: with the header at 0 and
				// entries at 1 and 2, the new line goes in at 3, ahead of any blank lines.
				lines.Insert(sectionEnd, Key + "=" + Value);
			}
			else
			{
				// With no matching section, even in an empty file, a new section is added at the
				// end.
				lines.Add("[" + Section + "]");
				lines.Add(Key + "=" + Value);
			}

			File.WriteAllLines(path, lines.ToArray());
		}

		// 섹션 안의 키가 있는 줄 번호 (없으면 -1), sectionEnd: 섹션의 마지막 항목 다음 줄 (섹션이 없으면 -1)
		private int FindKey(List<string> lines, string Section, string Key, out int sectionEnd)
		{
			bool inSection = false;
			sectionEnd = -1;

			for (int i = 0; i < lines.Count; i++)
			{
				string line = lines[i].Trim();

				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					// A second header with the same name re-enters the section, so the first
					// matching key still wins.
					inSection = string.Compare(line.Substring(1, line.Length - 2).Trim(), Section, true) == 0;
					if (inSection)
						sectionEnd = i + 1;
				}
				else if (inSection && line.Length > 0)
				{
					// eq > 0 skips lines that start with '='. Nonblank lines without a key match
					// still move sectionEnd.
					int eq = line.IndexOf('=');
					if (eq > 0 && string.Compare(line.Substring(0, eq).Trim(), Key, true) == 0)
						return i;

					sectionEnd = i + 1;
				}
			}
			return -1;
		}
	}
}
