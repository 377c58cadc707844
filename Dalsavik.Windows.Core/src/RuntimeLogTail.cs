/*
 * Keeps a short, cleaned tail of runtime log output. Each line is cleaned as it arrives and stored
 * in a bounded queue guarded by a lock, so Add, Close and Text can run on different threads. After
 * Close, new lines are ignored, but Text still returns the lines already kept.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace Dalsavik.Windows.Core
{
	public sealed partial class RuntimeLogTail
	{
		public const int MaxLength = 300;
		private static readonly Regex FileName = new Regex("\\.(exe|dll|sys|json|go)$", RegexOptions.IgnoreCase);
		private readonly int lines;
		private readonly Queue<string> tail;
		private bool closed;
		public RuntimeLogTail(int lines = 4)
		{
			this.lines = lines;
			tail = new Queue<string>();
		}
		public void Add(string line)
		{
			if (!string.IsNullOrWhiteSpace(line))
			{
				lock (tail)
				{
					if (!closed)
					{
						tail.Enqueue(Clean(line));
						// The oldest lines are dropped until at most the constructor's count
						// remain; a count of 0 keeps nothing, so Text returns null.
						while (tail.Count > lines)
						{
							tail.Dequeue();
						}
					}
				}
			}
		}
		public void Close()
		{
			lock (tail)
			{
				closed = true;
			}
		}
		public string Text()
		{
			lock (tail)
			{
				if (tail.Count == 0)
				{
					return null;
				}
				// Four 80-character lines join to 329 characters, so the last 300 are returned and
				// the start of the oldest line is cut off.
				string joined = string.Join(" | ", tail);
				if (joined.Length <= MaxLength)
				{
					return joined;
				}
				return joined.Substring(joined.Length - MaxLength);
			}
		}
		/// <summary>
		/// Removes colour codes first, then drive paths, IPv4 and IPv6 addresses, and finally host
		/// names, so a path is replaced as a whole before the host pattern can see the dotted names
		/// in it.
		/// </summary>
		public static string Clean(string line)
		{
			string text = Ansi().Replace(line, "");
			text = WindowsPath().Replace(text, "<path>");
			text = Ipv4().Replace(text, "<ip>");
			text = Ipv6().Replace(text, "<ip>");
			// Dotted tokens ending in exe, dll, sys, json or go are kept as file names, while
			// others such as api.example.com become <host>.
			text = Host().Replace(text, (Match m) => FileName.Match(m.Value).Success ? m.Value : "<host>");
			text = Regex.Replace(text, "\\s+", " ").Trim();
			// Each line is capped at 160 characters after its whitespace is collapsed.
			if (text.Length <= 160)
			{
				return text;
			}
			return text.Substring(0, 160);
		}
		[GeneratedRegex("\\x1B\\[[0-9;]*m")]
		private static partial Regex Ansi();
		[GeneratedRegex("[A-Za-z]:\\\\[^\\s\"']*")]
		private static partial Regex WindowsPath();
		[GeneratedRegex("\\b\\d{1,3}(\\.\\d{1,3}){3}(:\\d+)?\\b")]
		private static partial Regex Ipv4();
		[GeneratedRegex("\\[?\\b[0-9a-fA-F]{1,4}(:[0-9a-fA-F]{0,4}){2,7}\\]?(:\\d+)?")]
		private static partial Regex Ipv6();
		[GeneratedRegex("\\b([a-zA-Z0-9-]+\\.)+[a-zA-Z]{2,}\\b(:\\d+)?")]
		private static partial Regex Host();
	}
}
