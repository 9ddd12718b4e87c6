/*
 * Builds the argument text of a command by appending values one at a time, each joined to the
 * previous one by a separator, a comma unless another is given.
 */
using System;
using System.Linq;
using System.Text;
using IDEA.Utilities;

namespace SeggerManager.Models;

internal class SeggerCommandArgs
{
    private const char _defaultSeparator = ',';
    private readonly StringBuilder _argBuilder;

    public SeggerCommandArgs()
    {
        _argBuilder = new StringBuilder();
    }

    public void AddRange(params object[] args)
    {
        if (args == null || !args.Any())
        {
            return;
        }

        // A null element reaches Add and throws, and the elements before it stay appended.
        foreach (var arg in args)
        {
            Add(arg, _defaultSeparator);
        }
    }

    public void Addhex(byte arg, char separator = _defaultSeparator)
    {
        // Uppercase hex without padding: 10 gives "A", not "0A".
        Add(arg.ToString("X"), separator);
    }

    public void AddHex(uint arg, char separator = _defaultSeparator)
    {
        Add(arg.ToString("X"), separator);
    }

    /// <summary>
    /// Negative values print in their 32-bit two's-complement form, so -1 gives "FFFFFFFF".
    /// </summary>
    public void AddHex(int arg, char separator = _defaultSeparator)
    {
        Add(arg.ToString("X"), separator);
    }

    public void AddHex(byte[] arg, char separator = _defaultSeparator)
    {
        if (arg == null)
        {
            throw new ArgumentNullException(nameof(arg));
        }

        Add(StringUtilities.ByteArrayToHexString(arg, false), separator);
    }

    public void Add(object arg, char separator = _defaultSeparator)
    {
        if (arg == null)
        {
            throw new ArgumentNullException(nameof(arg));
        }

        // The separator goes before an argument and never before the first one: Add(1) followed by
        // AddHex(255) yields "1,FF".
        if (_argBuilder.Length > 0)
        {
            _argBuilder.Append(separator);
        }

        _argBuilder.Append(arg);
    }

    public override string ToString()
    {
        return _argBuilder.ToString();
    }

    public static SeggerCommandArgs WithSingleArgument(object argument)
    {
        var commandArgs = new SeggerCommandArgs();
        commandArgs.Add(argument);
        return commandArgs;
    }
}
