// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Getters read their answers from the command line (see CommandLine): options, Enter, Escape, Key=<key>,
// or the value the getter asks for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Rhino.Commands;

namespace Rhino.Input
{
    /// <summary>
    /// Only seven results are defined here, in this order. RhinoCommon's GetResult has more members
    /// and starts with NoResult, so the numeric values of these members differ from Rhino's.
    /// </summary>
    public enum GetResult { Cancel, Nothing, Number, Object, Option, Point, String }
}

namespace Rhino.Input.Custom
{
    public partial class CommandLineOption
    {
        internal string Name;
        internal string[] Values;
        internal OptionToggle Toggle;

        public int Index { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; }

        internal string Text => Values != null ? Name + "=" + Values[CurrentListOptionIndex]
            : Toggle != null ? Name + "=" + Toggle.Text : Name;
    }

    public partial class OptionToggle
    {
        readonly string _off, _on;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            _off = offValue;
            _on = onValue;
        }

        public bool CurrentValue { get; set; }

        internal string Text => CurrentValue ? _on : _off;

        internal bool TrySet(string value)
        {
            if (value.Equals(_on, StringComparison.OrdinalIgnoreCase)) CurrentValue = true;
            else if (value.Equals(_off, StringComparison.OrdinalIgnoreCase)) CurrentValue = false;
            else return false;
            return true;
        }
    }

    public partial class GetBaseClass : IDisposable
    {
        string _prompt = string.Empty;
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        bool _acceptNothing, _acceptString;
        CommandLineOption _option;
        private protected GetResult _result = GetResult.Cancel;
        internal double _number;
        internal string _string;
        internal string _default;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public int AddOption(string englishOption) => Add(new CommandLineOption { Name = englishOption });

        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
            Add(new CommandLineOption { Name = englishOptionName, Values = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
            Add(new CommandLineOption { Name = englishName, Toggle = toggleValue });

        int Add(CommandLineOption option)
        {
            _options.Add(option);
            option.Index = _options.Count;
            return option.Index;
        }

        public void ClearCommandOptions() => _options.Clear();

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public void AcceptString(bool enable) => _acceptString = enable;

        public CommandLineOption Option() => _option;

        public int OptionIndex() => _option?.Index ?? -1;

        public Result CommandResult() =>
            _result == GetResult.Cancel ? Result.Cancel : _result == GetResult.Nothing ? Result.Nothing : Result.Success;

        public double Number() => _number;

        public string StringResult() => _string;

        public void SetDefaultString(string defaultValue) => _string = _default = defaultValue;

        public void SetDefaultNumber(double defaultNumber)
        {
            _number = defaultNumber;
            _default = defaultNumber.ToString(CultureInfo.InvariantCulture);
        }

        public void SetDefaultInteger(int defaultValue) => SetDefaultNumber(defaultValue);

        public void Dispose() => Dispose(true);

        /// <summary>
        /// This stub's Dispose frees nothing, whereas RhinoCommon's getter releases the native
        /// object it wraps.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        // Prompts and reads tokens until one answers: Escape, Enter (the default's result when there is
        // a default and Nothing is not accepted), an option, or a value that `value` accepts.
        internal GetResult Ask(Func<string, GetResult?> value, GetResult defaultResult)
        {
            _option = null;
            while (true)
            {
                var options = string.Join("  ", _options.Select(o => o.Text));
                RhinoApp.WriteLine(_prompt + (_default != null ? " <" + _default + ">" : "") +
                    (options.Length > 0 ? " ( " + options + " )" : "") + ":");
                var token = CommandLine.Next();
                var word = token.TrimStart('_');
                if (word.Equals("Escape", StringComparison.OrdinalIgnoreCase))
                    return _result = GetResult.Cancel;
                if (word.Length == 0 || word.Equals("Enter", StringComparison.OrdinalIgnoreCase))
                    return _result = _default != null && !_acceptNothing ? defaultResult : GetResult.Nothing;
                if (word.StartsWith("Key=", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(word.Substring(4), true, out Keys key))
                {
                    RhinoApp.RaiseKey((int)key);
                    continue;
                }
                if (TrySetOption(word))
                    return _result = GetResult.Option;
                var result = value(token);
                if (result.HasValue)
                    return _result = result.Value;
                if (_acceptString)
                {
                    _string = token;
                    return _result = GetResult.String;
                }
                RhinoApp.WriteLine("Invalid input: " + token);
            }
        }

        // An option name, or Name=Value for list and toggle options (a bare list or toggle name steps to the next value).
        bool TrySetOption(string word)
        {
            var parts = word.Split(new[] { '=' }, 2);
            var option = _options.FirstOrDefault(o => o.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (option == null) return false;
            var value = parts.Length > 1 ? parts[1].TrimStart('_') : null;
            if (option.Values != null)
            {
                int index = value == null ? (option.CurrentListOptionIndex + 1) % option.Values.Length
                    : Array.FindIndex(option.Values, v => v.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return false;
                option.CurrentListOptionIndex = index;
            }
            else if (option.Toggle != null)
            {
                if (value == null) option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
                else if (!option.Toggle.TrySet(value)) return false;
            }
            else if (value != null) return false;
            _option = option;
            return true;
        }

        internal static bool TryParseNumber(string token, out double number) =>
            double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }
}
