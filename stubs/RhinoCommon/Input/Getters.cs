// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// The getters of options, strings and numbers (see GetBaseClass.Ask).
using System.Globalization;

namespace Rhino.Input.Custom
{
    public partial class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask(token => null, GetResult.Nothing);
    }

    public partial class GetString : GetBaseClass
    {
        public GetResult Get() => Ask(token => { _string = token; return GetResult.String; }, GetResult.String);

        // A string with spaces is typed in double quotes, as in Rhino's macros.
        public GetResult GetLiteralString() => Get();
    }

    public partial class GetNumber : GetBaseClass
    {
        internal double _lower = double.NegativeInfinity, _upper = double.PositiveInfinity;
        internal bool _strictLower, _strictUpper;

        public void SetLowerLimit(double lowerLimit, bool strict)
        {
            _lower = lowerLimit;
            _strictLower = strict;
        }

        public GetResult Get() => Ask(token =>
        {
            if (!TryParseNumber(token, out var number) || !InLimits(number)) return null;
            _number = number;
            return GetResult.Number;
        }, GetResult.Number);

        internal bool InLimits(double number) =>
            (_strictLower ? number > _lower : number >= _lower) && (_strictUpper ? number < _upper : number <= _upper);
    }

    public partial class GetInteger : GetBaseClass
    {
        readonly GetNumber _limits = new GetNumber();

        public void SetLowerLimit(int lowerLimit, bool strict) => _limits.SetLowerLimit(lowerLimit, strict);

        public void SetUpperLimit(int upperLimit, bool strict)
        {
            _limits._upper = upperLimit;
            _limits._strictUpper = strict;
        }

        public new int Number() => (int)_number;

        public GetResult Get() => Ask(token =>
        {
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || !_limits.InLimits(number)) return null;
            _number = number;
            return GetResult.Number;
        }, GetResult.Number);
    }
}
