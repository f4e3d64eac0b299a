namespace AlreTro
{
    /// <summary>
    /// How a link xml file stubs a method: None leaves it alone, IfNotUsed stubs it only when
    /// nothing kept it, NotSpecial never stubs it, and Always stubs it whenever it is kept.
    /// </summary>
    public enum StubAction
    {
        None,
        IfNotUsed,
        NotSpecial,
        Always
    }
}
