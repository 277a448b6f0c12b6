/*
 * Wraps an OpenAI-compatible chat client to summarise emails, correct emails and answer free-form
 * questions. The constructor reads a numeric provider setting and a stored key from the registry,
 * decodes the key, and builds one ChatClient aimed at the matching endpoint and model. Every later
 * method sends its request through that shared client. Each request is a single user message that
 * joins instructions and input text, and only the first content part of the reply is passed
 * through Util.CleanChatResponse and returned. AskQuestion also uses an instance flag so the
 * built-in product description is prepended at most once per instance.
 */
using System;
using System.Buffers.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;

using Newtonsoft.Json;
using OpenAI;
using OpenAI.Chat;
using System.ClientModel;
using Newtonsoft.Json.Linq;

namespace SylaTra;

class OpenAI
{
    /// <summary>
    /// Stays null when the constructor returns early on a missing key or when the provider number
    /// matches no case, so every request method depends on construction having built it.
    /// </summary>
    ChatClient _client;
    /// <summary>
    /// Cleared by the first AskQuestion call, whatever its arguments, and never set back to true.
    /// </summary>
    bool first = true;
    /// <summary>
    /// Used only by the provider 0 branch; the other providers name their model inline.
    /// </summary>
    string MODEL = "o4-mini";

    internal OpenAI()
    {
        string BAKED = "SylaTraAI";

        // Decrypt is only called by providers 0, 1 and 3; the local-server branch never uses the
        // codec.
        Codec c = new Codec(BAKED + ".apikey");

        string apikey = string.Empty;
        // The setting is read as a double and truncated by the cast, so 1.0 selects provider 1; a
        // value outside 0 to 3 matches no case in either switch and leaves _client unset.
        int apiprovider = (int) RegistrySettings.GetDoubleValue("apiprovider");
        OpenAIClientOptions options = new OpenAIClientOptions();

        // Providers that need a key read it from a per-provider setting, so provider 3 reads
        // "apikey.3"; an empty or missing key ends construction before any client exists.
        switch (apiprovider)
        {
            case 0:
            case 1:
            case 3:
                apikey = RegistrySettings.GetStringValue("apikey." + apiprovider);
                if (string.IsNullOrEmpty(apikey))
                    return;
                break;
        }

        // Each branch builds exactly one client, and options only gains an Endpoint for the
        // providers that are not served at the library's default address.
        switch (apiprovider)
        {
             case 0: // OpenAi

                if (string.IsNullOrEmpty(apikey))
                    return;

                // Stored keys are held encoded and decoded with a Codec keyed on
                // "SylaTraAI.apikey", so a key saved under a different codec name will not decode
                // here.
                _client = new ChatClient(MODEL, c.Decrypt(apikey));
                break;

            case 1: // DeepSeek

                // Overriding Endpoint sends the same OpenAI-format requests to a compatible
                // service instead of the library default.
                options.Endpoint = new Uri("https://api.deepseek.com/v1");
                ApiKeyCredential deepseekCredential = new ApiKeyCredential(c.Decrypt(apikey));
                _client = new ChatClient(model: "deepseek-chat",
                    credential: deepseekCredential,
                    options: options);
                        

                break;

            case 2: // local server

                // Uses a fixed loopback endpoint and a fixed credential, so this provider works
                // with no stored key.
                options.Endpoint = new Uri("http://127.0.0.1:1337/v1");
                ApiKeyCredential llamaCredential = new ApiKeyCredential("nokey4u");
                _client = new ChatClient(model: "llama3.2-1b-instruct",
                    credential: llamaCredential,
                    options: options);
                break;

            case 3: // OpenRouter

                options.Endpoint = new Uri("https://openrouter.ai/api/v1");
                ApiKeyCredential openrouterCredential = new ApiKeyCredential(c.Decrypt(apikey));
                _client = new ChatClient(model: "google/gemma-3-1b-it:free",
                    credential: openrouterCredential,
                    options: options);
                break;
        }
    }

    /// <summary>
    /// Summarises in two round trips: the cleaned first reply becomes the input of a second request
    /// that only asks for HTML formatting. Each request is a fresh one-message conversation, so the
    /// second call sees nothing of the first prompt. Exceptions from either call are not caught
    /// here and reach the caller.
    /// </summary>
    internal async Task<string> ProcessEmail2Requests(string content)
    {
        string prompt = $@"You are a helpful assistant. I'm an intelligent adult only interested in facts and do not have time for blah, blah, blah. Re-write the following text for efficient reading. Do not add any additional information or your own comments. Remove disclaimers, emotion, signatures, legal notices, and information that is obvious to an intelligent adult. Present the information in an easy reference format, use bullet points, short sentences, and so on, as appropriate.";

        // The content is appended raw after the instructions, separated only by the label text.
        prompt += $@" Text to summarize: {content}";

        List<ChatMessage> messages = new List<ChatMessage>
        {
            new UserChatMessage(prompt)
        };

        ChatCompletion completion = await _client.CompleteChatAsync(messages);

        // A missing reply or an empty content list yields the fixed apology string instead of
        // throwing, so callers get text back either way.
        if (completion == null || completion.Content == null || completion.Content.Count<1)
            return "Sorry, AI failed to process the email";

        // Only the first content part is used; any further parts of the reply are ignored.
        string intermediary = Util.CleanChatResponse(completion.Content[0].Text);

        // #2

        prompt = $@"Format this text as an HTML snippet, not a full HTML document. Do not use doctype, <html>, <head>, <style> or <body> tags";

        prompt += $@" Text to format: {intermediary}";

         messages = new List<ChatMessage>
        {
            new UserChatMessage(prompt)
        };

        // Runs only after the first call completes, because its prompt is built from the first
        // reply.
        completion = await _client.CompleteChatAsync(messages);

        // A failure here discards the intermediate summary and returns the same apology as a
        // first-step failure.
        if (completion == null || completion.Content == null || completion.Content.Count<1)
            return "Sorry, AI failed to process the email";

        string result = Util.CleanChatResponse(completion.Content[0].Text);

        return result;
    }

    // 1 request like ProcessEmail2Requests
    internal async Task<string> ProcessEmail(string content)
    {
        // Single-request variant: summary and HTML formatting are asked for in one prompt, halving
        // the round trips of ProcessEmail2Requests.
        string prompt = $@"You are a helpful assistant. Re-write this email for efficient reading. Remove disclaimers, emotion, signatures, legal notices, and information that is obvious to an intelligent adult. Present the information in an easy reference format, use bullet points, short sentences, and so on, as appropriate. Format the response as an HTML snippet, not a full HTML document.";

        prompt += $@" Email follows: {content}";

        List<ChatMessage> messages = new List<ChatMessage>
        {
            new UserChatMessage(prompt)
        };

        ChatCompletion completion = await _client.CompleteChatAsync(messages);

        if (completion == null || completion.Content == null || completion.Content.Count<1)
            return "Sorry, AI failed to process the email";

        string result = Util.CleanChatResponse(completion.Content[0].Text);

        return result;        
    }

    internal async Task<string> FixEmail(string text)
    {
        // The verbatim literal keeps its leading and trailing line breaks, so the prompt starts
        // with a newline and the email label follows a newline.
        string prompt = @"
Please edit this email and correct spelling, typos, inaccuracies, bad grammer and bad formatting.
Insure the email is professional and courteous, but be succinct.
Do not respond with any content except the updated email: no extra notes or explainations, just the email.
Format your response as a snippet of HTML suitable for embedding inside a HTML document. 
Do not create a full HTML document because that would cause problems.
";

        prompt += $@" Email follows: {text}";

        List<ChatMessage> messages = new List<ChatMessage>
        {
            new UserChatMessage(prompt)
        };

        ChatCompletion completion = await _client.CompleteChatAsync(messages);

        // This failure text differs from the summarising methods' text, so a caller matching on
        // the apology string must check both forms.
        if (completion == null || completion.Content == null || completion.Content.Count < 1)
            return "Sorry, ChatGPT failed to process the email";

        string result = Util.CleanChatResponse(completion.Content[0].Text);

        return result;
    }

    /// <summary>
    /// Unlike the other request methods, exceptions are caught here: the message is shown in a
    /// dialog and an empty string is returned, so callers see an empty result on error and the
    /// apology string on an empty reply.
    /// </summary>
    internal async Task<string> AskQuestion(string prompt, string question, bool? sylatraai)
    {
        // sylatra ai 
        if (sylatraai.HasValue && sylatraai.Value && first)
        {
            // With a null prompt the concatenation treats null as empty, leaving just the
            // description and two newlines, which then passes the length check below.
            prompt = PROMPT + "\n\n" + prompt;
        }

        // Any prompt under 10 characters is replaced by this default instruction; "Be brief" (8
        // characters) is replaced, so an empty or null prompt still gets guidance.
        if (prompt == null || prompt.Length < 10)
            prompt = "I am an intelligent adult with lots of live experience. Make your answer brief and to the point, and do not include disclaimers.";

        // Set regardless of whether the product description was actually added, so a first
        // question asked with sylatraai false or null means it is never sent.
        first = false;

        // The question is joined to the prompt in one user message, and no earlier questions or
        // answers are sent, so each call carries no memory beyond the one-time description.
        List<ChatMessage> messages = new List<ChatMessage> { new UserChatMessage(prompt + " Question follows: " + question) };

        try
        {
            ChatCompletion completion = await _client.CompleteChatAsync(messages);

            // An empty reply returns the apology string rather than an empty string, so the two
            // outcomes stay distinguishable.
            if (completion == null || completion.Content == null || completion.Content.Count<1)
                return "Sorry, ChatGPT failed to process the email";
            else
                return Util.CleanChatResponse(completion.Content[0].Text);
        }
        catch (Exception EXE)
        {
            MessageBox.Show(EXE.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Product description that AskQuestion prepends on its first call when asked to; the verbatim
    /// literal keeps its line breaks and the trailing indentation before the closing quote.
    /// </summary>
    string PROMPT =
    @"lorrimex is the name of an email client that has the ability to invoke AI to process received email. 
Here are some details about the program, followed by a question.

lorrimex knows the IMAP and SMTP settings for Gmail, Outlook, Hotmail, Live, AOL, and Yahoo. 

All other email providers require manually configured IMAP and SMTP server details.

Some email providers (including Gmail, AOL and Yahoo) require the user create an 'App Password' for lorrimex.

Email providers require an 'App Password', refer to your email providers documentation.
 
To add an email account to lorrimex follow these steps:
1) Open Settings.
2) Optionally enter your Name.
3) Enter your Email Address.
4) Enter your Email App Password.

Use of AI requires your own API account, see Settings within the program or go to https://platform.openai.com/account/api-keys.
 
Sending to multiple recipients: enter an email address, then hit enter.

Hover the mouse over the 'From' email (far left) to see a popup of various details about the email.

In general hover the mouse over various things to get a tooltip of helpful information.

How to include attachment(s): during Compose use Ctrl-a to add an attachment.

Received attachment(s) are automatically saved to your Downloads folder.

Double-click on an email subject to open/close the email.

lorrimex is familiar with the following email providers: Gmail, Outlook, Live, Hotmail, AOL, Yahoo.

Setting Up AI:
1) Open the Settings menu in lorrimex.
2) If you need a Chat GPT API account, click the provided link and follow the instructions. This will give you an API Key and an Org ID.
3) Enter the API Key and Org ID into the appropriate fields in lorrimex.
4) Agree to the Terms of Use.

Once you've setup AI you can test your API setup:
Go to the AI API Test section in Settings.
Follow the instructions to make a request to AI and ensure you receive an appropriate response.

There is two ways to use AI with lorrimex: manually and automatically.

Manual AI Processing: To use the manual version of AI processing, view an email and then press the robot button.

Automatic AI Processing: Received email can be automatically processed by AI. In order to enable this feature enter a 'From' filter and/or a 'To' filter. The filters tell lorrimex which emails should be automatically processed.

The From and To filters are specified as a comma separated list of strings. An example filter: '@mycompany.com, billy bob, mary smith @'

In this example any email from mycompany.com is processed. Notice the space in 'billy bob'. 
Emails 'billy.bob@gmail.com' and 'hello@billyandbob.com' both pass the filter. 
Notice the location of the '@' in 'mary smith @' Email 'maryjanesmith@outlook.com' passes the filter, as does 'marysmithsue@yahoo.com', but 'mary@smith.com' does not.

From Filter: if specified only 'from' emails that pass this filter will be automatically processed with AI.

To Filter: if specified only 'to' emails that pass this filter will be automatically processed.

The From and To filter settings are found under the 'AI' section of Settings.

What processing does AI actually do to an email: AI will be instructed to summarize the email to be more efficiently readable.
        ";
}
