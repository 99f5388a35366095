/*
 * Exercises the client-side calls that go out over the network or read browser folders: phone,
 * message and link checks with community scam reports, the email-code identity flow with its saved
 * token, the password leak lookup, and the extension scanner. Results are compared with what the
 * stub proxy wrote under its state directory, namely one line per request in requests.log and the
 * sent mail under mail. Several tests count log lines before and after a call to see what that
 * call sent. The extension test writes fake profiles into the real per-user application data
 * folders and deletes only the folders it created.
 */
using System.Text.RegularExpressions;
using VelmeTix.Core;

namespace VelmeTix.Tests;

// Run through stubs/run.sh: the vendor's APIs are the stand-in proxy's, its state folder is VELMETIX_STUB_STATE.
public class ClientTests
{
    /// <summary>
    /// Falls back to an empty string when the variable is unset, so the paths below resolve against
    /// the working directory and the reads fail instead of this property throwing.
    /// </summary>
    static string State => Environment.GetEnvironmentVariable("VELMETIX_STUB_STATE") ?? "";
    /// <summary>
    /// Each outgoing request adds one line, so comparing Length before and after a call counts what
    /// that call sent.
    /// </summary>
    static string[] Log() => File.ReadAllLines(Path.Combine(State, "requests.log"));

    [Fact]
    public async Task ScamNumberVerdictFollowsItsReports()
    {
        // A random five-digit tail gives a number that earlier runs are unlikely to have reported,
        // so the first check can expect level 0; e.g. 12345 yields "+1 (555) 0112345".
        string number = "+1 (555) 01" + Random.Shared.Next(10000, 100000);
        // The digits with a leading plus, e.g. "+15550112345", are the form the check returns as
        // Number, whatever spacing or punctuation was typed.
        string plain = "+" + string.Concat(number.Where(char.IsDigit));
        var before = await ScamDesk.Check(number);
        Assert.Equal(("number", 0, plain), (before.Kind, before.Level, before.Number));

        // Report returns null on success. This report and the next use differently written forms
        // of one number, and both must count toward the same record even though the second note is
        // empty.
        Assert.Null(await ScamDesk.Report(number, "Fake bank", "Said my card was locked."));
        Assert.Null(await ScamDesk.Report(plain, "Fake bank", ""));
        // After two reports the level rises to 1 with the title "Reported before"; the third
        // report, below, takes it to 2.
        var twice = await ScamDesk.Check(plain);
        Assert.Equal((1, "Reported before"), (twice.Level, twice.Title));
        // Dashes instead of spaces normalise to the same digits, and the new category is tallied
        // separately, giving Fake bank (2), Robocall (1).
        Assert.Null(await ScamDesk.Report(number.Replace(" ", "-"), "Robocall", ""));
        var after = await ScamDesk.Check(number);
        Assert.Equal((2, "Reported scam number"), (after.Level, after.Title));
        Assert.Contains("Reported as: Fake bank (2), Robocall (1).", after.Reasons);

        // A number too short to be complete is refused with a message, and the unchanged log
        // length shows that no request went out.
        int sent = Log().Length;
        Assert.Equal("That doesn't look like a full phone number. Type it with its area code.",
            await ScamDesk.Report("555-12", "Other", ""));
        Assert.Equal(sent, Log().Length);
    }

    [Fact]
    public async Task ScamDeskSendsMessagesAndLinksToTheirCheckers()
    {
        // Free text is routed to the message checker; Kind tells which checker answered.
        var msg = await ScamDesk.Check("Grandma it's me, I'm in jail. Send the bail money in gift cards today only.");
        Assert.Equal(("message", 2, "Likely scam"), (msg.Kind, msg.Level, msg.Title));
        Assert.Contains(msg.Reasons, r => r.StartsWith("Asks for gift cards"));

        var fake = await ScamDesk.Check("paypa1-account-verify.com/login");
        Assert.Equal(("link", 2, "Dangerous"), (fake.Kind, fake.Level, fake.Title));
        var ip = await ScamDesk.Check("203.0.113.7");   // an IP, not a phone number
        Assert.Equal(("link", 1, "Suspicious"), (ip.Kind, ip.Level, ip.Title));
        var real = await ScamDesk.Check("https://www.irs.gov");
        // A link result leaves Number empty.
        Assert.Equal(("link", 0, ""), (real.Kind, real.Level, real.Number));
    }

    [Fact]
    public async Task IdentityCodeEarnsATokenThatShowsTheBreaches()
    {
        // Clears any saved email and token so that a login from an earlier run cannot satisfy the
        // checks below.
        Identity.Forget();
        Assert.True(await Identity.Enabled());
        string email = "sam.rivera@example.com";
        // The address is sent padded and mixed-case, yet the mail file is read under the trimmed
        // lowercase form, so SendCode must normalise it.
        Assert.True((await Identity.SendCode(" Sam.Rivera@example.com ")).Ok);
        // Takes the first standalone run of six digits from the mail the stub wrote; that is the
        // one-time code.
        string code = Regex.Match(File.ReadAllText(Path.Combine(State, "mail", email + ".txt")), @"\b\d{6}\b").Value;

        // Picks a guess that is certain to differ from the real code.
        var wrong = await Identity.Verify(email, code == "000000" ? "111111" : "000000");
        // A failed verify returns an empty token and an error instead of throwing.
        Assert.False(wrong.Ok);
        Assert.Equal("", wrong.Token);
        Assert.NotNull(wrong.Error);

        var r = await Identity.Verify(email, code);
        Assert.True(r.Ok);
        Assert.Equal(("high", 2, 1), (r.Risk, r.Count, r.Passwords));
        Assert.Equal("2024-03-11", r.Breaches[0].Date);
        Assert.Contains("Passwords", r.Breaches[0].Leaked);
        Assert.NotEmpty(r.Breaches[0].Advice);
        // A code works only once: reusing it after a successful verify fails.
        Assert.False((await Identity.Verify(email, code)).Ok);

        // Save and Load round-trip the email and token through local storage, and Check accepts
        // them without a new code.
        Identity.Save(email, r.Token);
        var (savedEmail, savedToken) = Identity.Load();
        var again = await Identity.Check(savedEmail, savedToken);
        Assert.Equal((true, 2, "high"), (again.Ok, again.Count, again.Risk));
        // The token is bound to its email: a made-up token fails, and so does the real token under
        // another address.
        Assert.False((await Identity.Check(email, "made-up-token")).Ok);
        Assert.False((await Identity.Check("someone.else@example.com", savedToken)).Ok);
        Identity.Forget();
        // After Forget, Load returns two empty strings, not null.
        Assert.Equal(("", ""), Identity.Load());
    }

    [Fact]
    public async Task PasswordLeakCheckSendsOnlyTheHashPrefix()
    {
        int before = Log().Length;
        // A common password gets a positive count, and an unusual passphrase gets zero.
        Assert.True(await Identity.PasswordLeaks("password123") > 0);
        Assert.Equal(0, await Identity.PasswordLeaks("violet kayak under 93 lanterns"));
        // Only the lines logged after the starting count are inspected, so requests from earlier
        // tests don't interfere.
        var sent = Log().Skip(before).Where(l => l.Contains("api.pwnedpasswords.com")).ToList();
        Assert.Equal(2, sent.Count);
        Assert.Contains(sent, l => l.Contains("/range/CBFDA"));   // SHA-1 of password123 starts CBFDAC6008...
        // Every lookup path ends in exactly five uppercase hex characters, so only that prefix of
        // the SHA-1 hash leaves the machine, which is what the range API takes.
        Assert.All(sent, l => Assert.Matches(@"/range/[0-9A-F]{5}(\s|$)", l));
    }

    [Fact]
    public void ExtensionScanScoresWhatEachExtensionMayDo()
    {
        var made = new List<string>();
        // Creates the folder and records the topmost ancestor that didn't exist yet, so cleanup
        // removes only what the test added; e.g. if Local exists but has no Google folder,
        // Local\Google is recorded.
        string Make(string dir)
        {
            string top = dir;
            while (!Directory.Exists(Path.GetDirectoryName(top))) top = Path.GetDirectoryName(top)!;
            if (!Directory.Exists(top)) made.Add(top);
            Directory.CreateDirectory(dir);
            return dir;
        }
        // SpecialFolderOption.Create makes the folder if it is absent, so the paths built below
        // have an existing root.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        string exts = Path.Combine(local, "Google", "Chrome", "User Data", "Profile 97", "Extensions");
        try
        {
            // Every test ID contains velmetix, so the scan results can be filtered down to these
            // entries and real installed extensions are left out.
            string risky = Make(Path.Combine(exts, "velmetixtestriskyaaaaaaaaaaaaaaa", "2.1.0_0"));
            File.WriteAllText(Path.Combine(risky, "manifest.json"), """
                { "name": "__MSG_appName__", "default_locale": "en_US", "version": "2.1.0",
                  "permissions": ["tabs", "cookies", "webRequest", "webRequestBlocking", "nativeMessaging", "storage"],
                  "content_scripts": [{ "matches": ["<all_urls>"], "js": ["c.js"] }] }
                """);
            // The manifest's __MSG_appName__ name is resolved from the messages.json of
            // default_locale. The key is APPNAME, so the lookup has to ignore case to yield
            // "Coupon Saver".
            File.WriteAllText(Path.Combine(Make(Path.Combine(risky, "_locales", "en_US")), "messages.json"),
                """{ "APPNAME": { "message": "Coupon Saver" } }""");
            File.WriteAllText(Path.Combine(Make(Path.Combine(exts, "velmetixtestcalmbbbbbbbbbbbbbbbb", "1.0_0")), "manifest.json"),
                """{ "name": "Calm Colors", "version": "1.0", "permissions": ["storage"] }""");
            // One user add-on and one app-builtin add-on; only the first appears in the expected
            // results.
            File.WriteAllText(Path.Combine(Make(Path.Combine(roaming, "Mozilla", "Firefox", "Profiles", "vtx97.default")), "extensions.json"), """
                { "addons": [
                  { "id": "notes@velmetix.test", "type": "extension", "location": "app-profile",
                    "defaultLocale": { "name": "Quick Notes" }, "userPermissions": { "permissions": ["storage"], "origins": ["*://*/*"] } },
                  { "id": "builtin@velmetix.test", "type": "extension", "location": "app-builtin", "defaultLocale": { "name": "Built In" } } ] }
                """);

            var mine = ExtensionScanner.Scan().Where(e => e.Id.Contains("velmetix")).ToList();
            Assert.Equal(new[] { "Coupon Saver", "Quick Notes", "Calm Colors" }, mine.Select(e => e.Name));
            // Results come most risky first: all-sites content scripts plus native messaging rate
            // bad, an all-origins pattern alone rates mid, and storage alone rates ok.
            Assert.Equal(new[] { "bad", "mid", "ok" }, mine.Select(e => e.Level));
            Assert.Equal(new[] { "Chrome (Profile 97)", "Firefox", "Chrome (Profile 97)" }, mine.Select(e => e.Browser));
            Assert.Equal("Can read and change every website you visit.", mine[0].Why[0]);
            Assert.Contains("Can talk to programs on your computer.", mine[0].Why);
            Assert.Equal(new[] { "Can read and change every website you visit." }, mine[1].Why);
        }
        finally
        {
            // Deletes each recorded top folder recursively and ignores failures, so a locked
            // folder cannot replace the test's own outcome.
            foreach (string d in made) try { Directory.Delete(d, true); } catch { }
        }
    }
}
