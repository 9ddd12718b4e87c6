/*
 * Builds one argument string for a flasher command. Each Add appends a value's text, with the
 * chosen separator placed before it only when text is already stored. The hex helpers format
 * numbers as uppercase hexadecimal and pass the result to Add. WithSingleArgument creates an
 * instance that holds one value, and ToString returns the built text.
 */
using System;
using System.Linq;
using System.Text;
using IDEA.Utilities;


namespace SeggerManager.Models;


	internal class FlasherProXLCommandArgs
	{
		private const char _defaultSeparator = ',';
		private readonly StringBuilder _argBuilder;
		
		
		//--Methods
		public static FlasherProXLCommandArgs WithSingleArgument(object argument)
		{
			FlasherProXLCommandArgs proXLArgs = new();
			proXLArgs.Add(argument, _defaultSeparator);
			
			return proXLArgs;
		}
		
		
		
		public FlasherProXLCommandArgs()
		{
			_argBuilder = new();
		}
		
		
		
		public void AddRange(params object?[] args)
		{
			// A null or empty array leaves the builder unchanged instead of throwing.
			if (args == null || !args.Any()) { return; }
			
			foreach (object? arg in args)
			{
				Add(arg, _defaultSeparator);
			}
		}
		
		public void Addhex(byte arg, char separator = _defaultSeparator)    
		{
			Add(arg.ToString("X"), separator);
		}
		
		public void AddHex(uint arg, char separator = _defaultSeparator)    
		{
			Add(arg.ToString("X"), separator);
		}
		
		/// <summary>
		/// Negative values print in two's complement, so -1 gives "FFFFFFFF".
		/// </summary>
		public void AddHex(int arg, char separator = _defaultSeparator)     
		{
			Add(arg.ToString("X"), separator);
		}
		
		public void AddHex(byte[] arg, char separator = _defaultSeparator) 
		{
			if (arg == null) { throw new ArgumentNullException(nameof(arg)); }
			Add(StringUtilities.ByteArrayToHexString(arg, false), separator);
		}

		public void Add(object arg, char separator = _defaultSeparator)
		{
			if (arg == null) { throw new ArgumentNullException(nameof(arg)); }
			// A separator goes before every value except the first, so Add(5) then Add("A") gives
			// "5,A", with no leading or trailing separator.
			if (_argBuilder.Length > 0) { _argBuilder.Append(separator); }
			_argBuilder.Append(arg);
		}
		
		public override string ToString()
		{
			return _argBuilder.ToString();
		}
	}
