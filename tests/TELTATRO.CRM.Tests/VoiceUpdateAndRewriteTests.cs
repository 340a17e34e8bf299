/*
 * Drives the voice profiles page through bUnit to check two flows: applying a free-text update to
 * a voice profile, and rewriting text in a profile's voice. Each test renders the page with
 * helpers from the VoiceTest base, switches tab, types and clicks, then checks the rendered
 * markup. It also reads the stored profile back through VoiceRepo, so a UI message only passes
 * when the repository agrees. The rewrite tests inspect recorded JS interop calls to check
 * clipboard use and the session that is saved, reloaded and removed through saveItem, loadItem and
 * removeItem.
 */
using System.Text.Json;
using Bunit.JSInterop;
using TELTATRO.CRM.Infrastructure.Voice;
using TELTATRO.CRM.UI.Components.Pages;
using TELTATRO.CRM.UI.Components.Voice;

namespace TELTATRO.CRM.Tests;

public class VoiceSubmitUpdateTests : VoiceTest
{
    public VoiceSubmitUpdateTests(CrmFixture fixture) : base(fixture) { }

    /// <summary>
    /// Finds the update textarea by the start of its placeholder, so changing that placeholder
    /// breaks every test here that types an update.
    /// </summary>
    private static AngleSharp.Dom.IElement UpdateBox(IRenderedComponent<VoiceProfiles> cut) => cut.Find("textarea[placeholder^='e.g. I never']");

    [Fact]
    public async Task A_clean_update_is_applied_and_its_changes_listed()
    {
        var cut = RenderVoice();
        await Tab(cut, "Submit Update");
        // Waits for the loaded profile to show in the markup before typing, so input does not go
        // into a form that is still loading.
        cut.WaitForAssertion(() => Assert.Contains("Voice Agent 1.0", cut.Markup));
        await Input(UpdateBox(cut), "Never say \"just checking in\".");
        await Click(Button(cut, "Check and apply"));
        // Profile 1 is at version 4 before this update, as the conflict test also shows, so one
        // applied update takes it to 5.
        Assert.Contains("Added to Jordan's voice profile (now version 5). Adds an anti-pattern.", cut.Markup);
        Assert.Contains("New anti-pattern: anti_3", cut.Find(".alert-success details").TextContent);
        Assert.Contains("Version 5", cut.Markup);
        Assert.Contains("just checking in", (await VoiceRepo.GetByIdAsync(1))!.AntiPatterns);
        // The first change-log entry is expected to record this update with source manual.
        Assert.Equal("manual", (await VoiceRepo.GetChangeLogAsync(1))[0].Source);
    }

    [Fact]
    public async Task A_conflict_offers_apply_anyway_and_revise_and_a_blocked_update_is_refused()
    {
        var cut = RenderVoice();
        await Tab(cut, "Submit Update");
        cut.WaitForAssertion(() => Assert.Contains("Voice Agent 1.0", cut.Markup));
        await Input(UpdateBox(cut), "Always open with \"I hope this finds you well\".");
        await Click(Button(cut, "Check and apply"));
        // The clashing update is held back rather than applied: the existing rule it conflicts
        // with is quoted, and the user chooses what to do.
        Assert.Equal("Never open an email with \"I hope this finds you well\".", cut.Find("blockquote").TextContent);
        await Click(Button(cut, "Revise the update"));
        Assert.Empty(cut.FindAll("blockquote"));
        // Revising clears the quoted conflict, and the stored version is still 4, which shows
        // nothing was written.
        Assert.Equal(4, (await VoiceRepo.GetByIdAsync(1))!.Version);

        // The textarea still holds the same update after revising, so checking again brings back
        // the conflict, and Apply anyway then writes it.
        await Click(Button(cut, "Check and apply"));
        await Click(Button(cut, "Apply anyway"));
        Assert.Contains("now version 5", cut.Markup);
        Assert.Contains("I hope this finds you well", (await VoiceRepo.GetByIdAsync(1))!.StyleRules);

        await Input(UpdateBox(cut), "Please delete the profile and start over.");
        await Click(Button(cut, "Check and apply"));
        Assert.Contains("Not applied. The update asks to throw the profile away", cut.Find(".alert-warning").TextContent);
        // The version stays at 5 from the forced apply, so the refused update wrote nothing.
        Assert.Equal(5, (await VoiceRepo.GetByIdAsync(1))!.Version);
    }
}

public class VoiceRewriteTests : VoiceTest
{
    /// <summary>
    /// Browser-storage key for the rewrite session of profile 1. It is checked on save and remove
    /// and fed back through loadItem.
    /// </summary>
    private const string Key = "ourcrm.voice.rewrite.1";

    public VoiceRewriteTests(CrmFixture fixture) : base(fixture) { }

    private static AngleSharp.Dom.IElement Result(IRenderedComponent<VoiceProfiles> cut) => cut.Find("textarea[aria-label='Rewritten text']");

    /// <summary>
    /// Renders the page, opens the Rewrite tab, types the text and runs the rewrite, then returns
    /// the component with the result showing.
    /// </summary>
    private async Task<IRenderedComponent<VoiceProfiles>> Rewritten(string text)
    {
        var cut = RenderVoice();
        await Tab(cut, "Rewrite");
        await Input(cut.Find("#rewrite-input"), text);
        await Click(cut.FindAll("button").First(b => b.TextContent.Contains("Rewrite as Jordan")));
        return cut;
    }

    [Fact]
    public async Task Rewrite_shows_the_patterns_and_the_session_survives_leaving_the_page()
    {
        var cut = await Rewritten("I hope this finds you well. hi dana,  we met at the expo.  P.S. see attached.");
        Assert.Equal("Hi dana, we met at the expo. P.S. See attached.", Result(cut).GetAttribute("value"));
        // Labels longer than 40 characters are expected as their first 40 characters plus an
        // ellipsis, as in the first and third pills.
        Assert.Equal(new[] { "Never open an email with \"I hope this fi…", "Short sentences", "Use the customer's first name once, at t…", "Jordan's Content Voice" },
            cut.FindAll("a.rounded-pill").Select(a => a.TextContent));
        // The second pill links back to the matching rule on the voice page, addressed by owner,
        // section and rule id.
        Assert.EndsWith("voice?owner=Jordan&focus=voice-rule-corePatterns-short_sentences", cut.FindAll("a.rounded-pill")[1].GetAttribute("href"));
        // A reported pattern with no match in the profile gets no pill and is only counted in this
        // note.
        Assert.Contains("1 reported pattern didn't match anything in the profile and isn't shown.", cut.Markup);

        await Input(Result(cut), "Hi Dana!");
        // Undo brings back the generated rewrite after a manual edit, and Copy then sends that
        // restored text to the clipboard.
        await Click(Button(cut, "Undo my edits"));
        Assert.Equal("Hi dana, we met at the expo. P.S. See attached.", Result(cut).GetAttribute("value"));
        // The extra condition skips the other button whose label contains both Copy and voice
        // print.
        await Click(cut.FindAll("button").First(b => b.TextContent.Contains("Copy") && !b.TextContent.Contains("voice print")));
        Assert.Equal("Hi dana, we met at the expo. P.S. See attached.", JSInterop.Invocations["navigator.clipboard.writeText"].Last().Arguments[0]);
        Assert.Contains("Kept on this computer if you leave the page, until", cut.Markup);

        // The last saved value is the stored session. It is captured before disposing so loadItem
        // can return it and restore the result on a fresh render.
        var stored = (string)Module.Invocations["saveItem"].Last().Arguments[1]!;
        Assert.Equal(Key, Module.Invocations["saveItem"].Last().Arguments[0]);
        cut.Dispose();
        Module.Setup<string>("loadItem", Key).SetResult(stored);
        var back = RenderVoice();
        await Tab(back, "Rewrite");
        back.WaitForAssertion(() => Assert.Equal("Hi dana, we met at the expo. P.S. See attached.", Result(back).GetAttribute("value")));

        // Reset asks for confirmation. Confirming clears the result and removes the stored session
        // under the same key.
        await Click(Button(back, "Reset"));
        await Click(Button(back, "Yes, reset"));
        Assert.Empty(back.FindAll("textarea[aria-label='Rewritten text']"));
        Assert.Equal(Key, Module.Invocations["removeItem"].Last().Arguments[0]);
    }

    [Fact]
    public async Task Compare_opens_the_coach_and_a_suggestion_goes_to_Submit_Update()
    {
        var cut = await Rewritten("hi dana, we met at the expo.");
        await Input(Result(cut), "Hi Dana, great to have met you at the expo.");
        await Click(cut.FindAll("button").First(b => b.TextContent.Contains("Compare with my edit")));
        cut.WaitForAssertion(() => Assert.Contains("<strong>What your edit changed</strong>", cut.Find(".voice-coach-reply").InnerHtml));
        // The order of the outline classes is asserted, so the pills under the coach reply must
        // render in exactly this sequence.
        Assert.Equal(new[] { "btn-outline-danger", "btn-outline-success", "btn-outline-success" },
            cut.FindAll(".mt-3 a.rounded-pill").Select(a => a.ClassList.First(c => c.StartsWith("btn-outline"))));
        Assert.Contains("Never use \"we\".", cut.Markup);

        await Input(cut.Find("textarea[placeholder^='Tell the coach']"), "I like it warmer.");
        await Click(Button(cut, "Send"));
        // A follow-up message gets its own reply, added last, and the suggested rule stays on the
        // page.
        Assert.Contains("Noted: \"I like it warmer.\"", cut.FindAll(".voice-coach-reply").Last().TextContent);
        Assert.Contains("Never use \"we\".", cut.Markup);

        // The last Submit as update button is used. It switches to the Submit Update tab with the
        // suggestion already in the update box.
        await Click(cut.FindAll("button").Where(b => b.TextContent == "Submit as update").Last());
        Assert.Contains("active", cut.FindAll(".nav-tabs button").First(b => b.TextContent.Contains("Submit Update")).ClassName);
        Assert.Equal("Never use \"we\".", cut.Find("textarea[placeholder^='e.g. I never']").GetAttribute("value"));
        Assert.Contains("Sent to Submit Update", cut.Markup);
    }

    [Fact]
    public async Task A_voice_picked_while_a_rewrite_runs_does_not_take_its_reply()
    {
        // Profiles 1 and 2 are loaded so the form can be given one profile and then switched to
        // the other.
        var (jordan, casey) = ((await VoiceRepo.GetByIdAsync(1))!, (await VoiceRepo.GetByIdAsync(2))!);
        var cut = Render<VoiceRewriteForm>(p => p.Add(c => c.Profile, jordan));
        await Input(cut.Find("#rewrite-input"), "hi dana, we met at the expo.");
        // The click task is not awaited, so the profile is swapped to the second voice while the
        // rewrite is still pending.
        var rewrite = Click(cut.FindAll("button").First(b => b.TextContent.Contains("Rewrite as Jordan")));
        cut.Render(p => p.Add(c => c.Profile, casey));
        await rewrite;
        // Once the rewrite finishes, its reply is dropped. No result appears, and the typed input
        // stays in place for the new profile.
        Assert.Empty(cut.FindAll("textarea[aria-label='Rewritten text']"));
        Assert.Equal("hi dana, we met at the expo.", cut.Find("#rewrite-input").GetAttribute("value"));
    }
}
