// TEMPORARY placeholder until issue 5 lands these members in EmailListControl.cs and EmailView.cs; delete this file then.
namespace SylaTra
{
    public partial class EmailListControl
    {
        internal void Switch2Address(string addr) => throw new NotImplementedException();
    }

    public partial class EmailView
    {
        internal void MaybeExtractTextMaybeInvokeAI() => throw new NotImplementedException();
    }
}
