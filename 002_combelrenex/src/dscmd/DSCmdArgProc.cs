/*
 * Supplies a command-line cursor and the exception type used for argument errors. DSCmdArgProc
 * walks the argument array with one shared index; PeekNextArg reads the current argument and
 * NextArg reads it and moves on. Callers should check ArgsLeft before reading, because the readers
 * do not check bounds themselves.
 */
using System;

namespace com.belrenex.dscmd
{
	internal class DSCmdException : System.ApplicationException
	{
		public DSCmdException()
		{
		}

		public DSCmdException(string Message) : base(Message)
		{
		}

		public DSCmdException(string Message, System.Exception InnerException) : base(Message, InnerException)
		{
		}
	}

	internal class DSCmdArgProc
	{
		public DSCmdArgProc(string[] CmdLineArgs)
		{
			m_Args = CmdLineArgs;
		}

		/// <summary>
		/// Treats an argument as a switch when its first character is '/' or '-', and gives false
		/// once every argument has been read.
		/// </summary>
		public bool NextArgIsSwitch
		{
			get
			{
				if (!ArgsLeft)
					return false;

				return ((m_Args[m_CurrentIndex][0] == '/') || (m_Args[m_CurrentIndex][0] == '-'));
			}
		}

		public string PeekNextArg { get { return GetNextArg(false); } }
		public string NextArg { get { return GetNextArg(true); } }

		public void AdvanceIndex() { ++m_CurrentIndex; }

		/// <summary>
		/// Stops at zero, so stepping back never moves before the first argument.
		/// </summary>
		public void DecrementIndex()
		{
			if (m_CurrentIndex > 0)
			{
				--m_CurrentIndex;
			}
		}

		public int ArgCount { get { return m_Args.Length; } }
		public bool ArgsLeft { get { return (ArgCount > m_CurrentIndex); } }

		/// <summary>
		/// Scans the whole argument array regardless of the cursor. The leading switch character is
		/// dropped before the compare, so "-Find" matches "find" when CheckCase is false.
		/// </summary>
		public bool ContainsSwitch(string SwitchString, bool CheckCase)
		{
			foreach (string CurrentArg in m_Args)
			{
				if ((CurrentArg[0] == '/') || (CurrentArg[0] == '-'))
				{
					string CompareSwitch = CurrentArg.Substring(1);

					if (CheckCase)
					{
						if (CompareSwitch == SwitchString)
						{
							return true;
						}
					}
					else if (CompareSwitch.ToUpper() == SwitchString.ToUpper())
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Switches come back with a '/' prefix whatever their original leading character, so "-d"
		/// becomes "/d" and callers need to match only one form.
		/// </summary>
		private string GetNextArg(bool AdvanceIndex)
		{
			if (NextArgIsSwitch)
			{
				return '/' + m_Args[(AdvanceIndex ? m_CurrentIndex++ : m_CurrentIndex)].Substring(1);
			}

			return m_Args[(AdvanceIndex ? m_CurrentIndex++ : m_CurrentIndex)];
		}

		private string[] m_Args;
		private int m_CurrentIndex = 0;
	}
}
