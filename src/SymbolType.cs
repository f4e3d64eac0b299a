namespace AlreTro
{
    /// <summary>The format of the symbol file read beside an input assembly.</summary>
    public enum SymbolType
    {
        Pdb,
        Mdb
    }
}
