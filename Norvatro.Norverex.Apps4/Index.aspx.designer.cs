namespace Norvatro.Norverex.Apps4 {
    /// <summary>
    /// Index
    /// </summary>
    /// <remarks>
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public partial class Index {
    }
}
