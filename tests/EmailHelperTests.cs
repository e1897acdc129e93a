/*
 * Calls EmailHelper.Email and ActionHelper.Veto directly on issues built from JSON, then checks
 * the mailer's outbox and the event args' cancel fields. Each test reloads the sample host first,
 * which also clears the outbox. The Mail helper lists every recipient sent since then, not just
 * the last call's, so later assertions in one test count earlier mail too.
 */
using System.Collections.Generic;
using System.Linq;
using Countersoft.Gemini;
using Countersoft.Gemini.Commons.Entity.Security;
using Mailer = Countersoft.Gemini.Mailer.EmailHelper;
using SLA.Helpers;
using Xunit;

namespace SLA.Tests
{
    // The kinds of recipient a notification names, and the veto's message.
    public class EmailHelperTests
    {
        public EmailHelperTests()
        {
            // xUnit builds a new instance for each test, so this reload gives every test a fresh
            // cache and an empty outbox.
            Gemini.Host().Load();
        }

        /// <summary>
        /// The first parameter is the recipient list, split on ";"; the second is a template id. An
        /// id with no matching template sends nothing (see the test with 9).
        /// </summary>
        static List<string> Mail(string issue, params string[] parameters)
        {
            EmailHelper.Email(Gemini.Args(Gemini.Issue(issue)), new List<string>(parameters));

            return Mailer.Outbox.Select(m => m.To).ToList();
        }

        [Fact]
        public void ReporterIsTheOriginatorsAddressElseTheReportingUser()
        {
            // Originator data of the form "name|address" gives its address part. That address is
            // also used as the message's Name, as the next line checks.
            Assert.Equal(new[] { "dana@customer.example" }, Mail("""{ "entity": { "id": 1, "projectId": 1, "reportedBy": 2, "originatorData": "Dana|dana@customer.example" } }""", "{reporter}", "1"));
            Assert.Equal("dana@customer.example", Mailer.Outbox[0].Name);
            // The placeholder matches in any letter case. Originator data holding only an address
            // is used as is. The list has two entries because the first test call's message is
            // still in the outbox.
            Assert.Equal(new[] { "dana@customer.example", "eve@customer.example" }, Mail("""{ "entity": { "id": 1, "projectId": 1, "reportedBy": 2, "originatorData": "eve@customer.example" } }""", "{REPORTER}", "1"));
            // Originator data with no address falls back to the address of the reportedBy user,
            // user 2.
            Assert.Equal("bob@example.com", Mail("""{ "entity": { "id": 1, "projectId": 1, "reportedBy": 2, "originatorData": "Dana" } }""", "{reporter}", "2").Last());
            // Template 1's subject has the issue key in brackets followed by the title. The title
            // is empty here, which leaves the trailing space.
            Assert.Equal("[SUP-1] ", Mailer.Outbox[0].Subject);
            Assert.Equal("SUP-1 is yours", Mailer.Outbox.Last().Subject);
        }

        [Fact]
        public void UserCustomFieldsAndGroupsNameTheirMembers()
        {
            GeminiApp.Cache().ProjectGroups.Items.Add(new ProjectGroup { Id = 1, Name = "Everyone" });
            // Deactivating user 2 lets the test check that such a user is not mailed through the
            // custom field or the groups below.
            GeminiApp.Cache().Users.Get(2).Active = false;

            // The user custom field's data "0|3|" holds pipe-separated user ids. Four placeholders
            // yield only two addresses, and {Nobody} names no group in the cache.
            var sent = Mail("""
                { "entity": { "id": 1, "projectId": 1 },
                  "customFields": [ { "name": "Owners", "type": "U", "entity": { "customFieldId": 6, "data": "0|3|" } } ] }
                """, "{CF_Owners};{Everyone};{Support Team};{Nobody}", "1");

            Assert.Equal(new[] { "carol@example.com", "alice@example.com" }, sent);
        }

        [Fact]
        public void NoTemplateNoMail()
        {
            // A literal address still produces no mail when the template id is unknown.
            Assert.Empty(Mail("""{ "entity": { "id": 1, "projectId": 1 } }""", "boss@example.com", "9"));
        }

        [Fact]
        public void VetoCancelsWithTheMessageTranslatedWhenAKeyIsGiven()
        {
            var english = Gemini.Args(Gemini.Issue("""{ "entity": { "projectId": 1 } }"""));
            // The same issue is acted on by user 2, whose language gets the translated veto text.
            var french = Gemini.Args(Gemini.Issue("""{ "entity": { "projectId": 1 } }"""), 2);

            // Veto returns false while still setting Cancel, as checked on the english args below.
            Assert.False(ActionHelper.Veto(english, new List<string> { "Closed issues stay closed", "veto.closed" }));
            ActionHelper.Veto(french, new List<string> { "Closed issues stay closed", "veto.closed" });

            Assert.True(english.Cancel);
            Assert.Equal("Closed issues stay closed", english.CancelMessage);
            // When a translation key is given, the message is looked up in the acting user's
            // language; user 1 keeps the literal text.
            Assert.Equal("Une fiche ne peut pas être créée fermée", french.CancelMessage);
            // With no key, even user 2 gets the literal message.
            ActionHelper.Veto(french, new List<string> { "Closed issues stay closed" });
            Assert.Equal("Closed issues stay closed", french.CancelMessage);
        }
    }
}
