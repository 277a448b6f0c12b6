// TEMPORARY placeholder until issue 4 lands OutlookService.cs; delete this file then.
namespace SylaTra
{
    internal class OutlookService
    {
        internal Task<bool> ValidateAsync(string email) => throw new NotImplementedException();
        internal void Download(string email) => throw new NotImplementedException();
        internal void Delete(string email, string messageId) => throw new NotImplementedException();
        internal void SendEmail(PkeeMail pkee) => throw new NotImplementedException();
        internal void SendFeedback(string subject, string text, string from) => throw new NotImplementedException();
        internal static void RemoveTokens(string email) => throw new NotImplementedException();
    }
}
