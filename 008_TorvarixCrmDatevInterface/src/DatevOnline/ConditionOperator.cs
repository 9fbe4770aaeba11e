namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    /// <summary>
    /// The options of donau_condition_operator_opt: the comparison of a conditional mapping. The
    /// unary operators come last (from Not on), as the mapping checks.
    /// </summary>
    public enum ConditionOperator
    {
        Equal = 946410000,
        NotEqual = 946410001,
        Less = 946410002,
        LessOrEqual = 946410003,
        Greater = 946410004,
        GreaterOrEqual = 946410005,
        Like = 946410006,
        And = 946410007,
        Or = 946410008,
        Xor = 946410009,
        Not = 946410010,
        Null = 946410011,
        NotNull = 946410012
    }
}
