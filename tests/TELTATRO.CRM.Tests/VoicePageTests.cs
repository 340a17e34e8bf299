/*
 * Exercises the voice profile page on the fixture's sample profiles, with browser calls recorded
 * by bUnit instead of run. The base class puts JS interop in loose mode and registers the page's
 * module. Before each render it sets the query through the navigation manager, so the page reads
 * owner and focus from it, and then it waits out the loading message. Saves of content and
 * patterns carry the version they were loaded at, and a save against a stale version is refused.
 */
using Bunit.JSInterop;
using Microsoft.AspNetCore.Components;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.UI.Components.Pages;

namespace TELTATRO.CRM.Tests;

/// <summary>
/// The /voice page on the sample voices (Jordan is profile 1, Casey profile 2), with the
/// browser module answered by bUnit.
/// </summary>
public abstract class VoiceTest : CrmTest
{
    /// <summary>
    /// Handle on the page's module, used to check which module functions were called and with which
    /// arguments.
    /// </summary>
    protected readonly BunitJSModuleInterop Module;
    protected VoiceProfileRepository VoiceRepo => Services.GetRequiredService<VoiceProfileRepository>();

    protected VoiceTest(CrmFixture fixture) : base(fixture)
    {
        // Loose mode returns defaults for calls with no planned answer, so the clipboard call can
        // be checked afterwards without setup.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Module = JSInterop.SetupModule("./_content/TELTATRO.CRM.UI.Components/voiceProfile.js");
    }

    protected IRenderedComponent<VoiceProfiles> RenderVoice(string query = "")
    {
        // Navigating before rendering puts the query on the URI the page reads when it first
        // loads.
        Services.GetRequiredService<NavigationManager>().NavigateTo("voice" + query);
        var cut = Render<VoiceProfiles>();
        cut.WaitForAssertion(() => Assert.DoesNotContain("Loading voice profile", cut.Markup));
        return cut;
    }

    protected static Task Tab<T>(IRenderedComponent<T> cut, string label) where T : IComponent
        => Click(cut.FindAll(".nav-tabs button").First(b => b.TextContent.Contains(label)));
}

public class VoicePageTests : VoiceTest
{
    public VoicePageTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Owner_picks_the_voice_the_picker_switches_it_and_the_print_copies_and_downloads()
    {
        // Owner matching ignores case: "casey" selects Casey's profile.
        var cut = RenderVoice("?owner=casey");
        Assert.Contains("Casey's Content Voice", cut.Markup);
        await Change(cut.Find("select"), "1");
        Assert.Contains("Jordan's Content Voice", cut.Markup);
        // Picking a profile rewrites the query to that profile's owner name.
        Assert.EndsWith("voice?owner=Jordan", Services.GetRequiredService<NavigationManager>().Uri);

        await Click(Button(cut, "Copy voice print"));
        Assert.Contains("Voice print copied", cut.Markup);
        var copied = (string)JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments[0]!;
        Assert.StartsWith("# Jordan's voice print (version 4)", copied);
        Assert.Contains("- Never use \"circle back\" or \"touch base\".", copied);
        await Click(Button(cut, "Download voice print"));
        var download = Module.VerifyInvoke("downloadTextFile").Arguments;
        // The file name is the lowercased owner plus the version, and its contents equal what was
        // copied.
        Assert.Equal(("jordan-voice-print-v4.md", copied), ((string)download[0]!, (string)download[1]!));
    }

    [Fact]
    public async Task With_no_profile_Create_makes_Jordans()
    {
        // Empties the profile table and both related tables so the page starts with no profile.
        Fixture.DataSource.CreateCommand("TRUNCATE voice_profiles, voice_refinements, voice_profile_updates").ExecuteNonQuery();
        var cut = RenderVoice();
        Assert.Contains("No voice profile exists yet.", cut.Markup);
        await Click(cut.Find(".btn-primary"));
        Assert.Contains("Jordan's Content Voice", cut.Markup);
        Assert.Equal("Jordan", (await VoiceRepo.GetAllAsync()).Single().OwnerName);
    }

    [Fact]
    public async Task Learned_blocks_are_highlighted_and_sections_addressable()
    {
        var jordan = (await VoiceRepo.GetByIdAsync(1))!;
        // Appends a paragraph after the last section and a second Tone heading, passing the
        // current version as the expected one.
        await VoiceRepo.UpdateContentAsync(1, jordan.Content + "\n\nAfter the sign-off.\n\n## Tone\nSecond tone.", jordan.Version);
        var cut = RenderVoice();
        var learned = cut.FindAll(".voice-content > div").Single(d => d.GetAttribute("style")?.Contains("border-left") == true);
        Assert.Equal("**[Learned 2026-11-20]** Name the customer's own words from the last call in the first sentence.", learned.TextContent);
        // A learned block is marked by a left border and gets no element id.
        Assert.Null(learned.GetAttribute("id"));
        Assert.StartsWith("## Tone", cut.Find("#voice-section-tone").TextContent);
        // A repeated heading gets a -2 suffix while the first keeps the bare id; text after the
        // sign-offs heading stays in that section.
        Assert.Equal("## Tone\nSecond tone.", cut.Find("#voice-section-tone-2").TextContent);
        Assert.Contains("After the sign-off.", cut.Find("#voice-section-sign-offs").TextContent);
    }

    [Fact]
    public async Task Edit_saves_and_a_stale_version_is_refused()
    {
        var cut = RenderVoice();
        await Click(Button(cut, "Edit"));
        await Change(cut.Find("textarea"), "# Jordan\n\nNew text.");
        await Click(Button(cut, "Save"));
        // The seeded profile is at version 4, so one save makes it 5.
        Assert.Contains("Voice profile updated to version 5.", cut.Markup);
        Assert.Contains("New text.", cut.Find(".voice-content").TextContent);

        await Click(Button(cut, "Edit"));
        await Change(cut.Find("textarea"), "Mine");
        // Another writer saves against version 5, moving the profile to 6 while the editor is
        // still open.
        await VoiceRepo.UpdateContentAsync(1, "Theirs", 5);
        await Click(Button(cut, "Save"));
        // The save still carries version 5, so it is refused; the store keeps the other writer's
        // text and the editor keeps the user's.
        Assert.Contains("Not saved: the profile changed since you started editing (now version 6).", cut.Markup);
        Assert.Equal("Mine", cut.Find("textarea").GetAttribute("value") ?? cut.Find("textarea").TextContent);
        Assert.Equal("Theirs", (await VoiceRepo.GetByIdAsync(1))!.Content);

        // Cancel reloads the current profile, so the next edit starts from version 6 and saves as
        // 7.
        await Click(Button(cut, "Cancel"));
        Assert.Contains("Theirs", cut.Find(".voice-content").TextContent);
        await Click(Button(cut, "Edit"));
        await Change(cut.Find("textarea"), "Mine");
        await Click(Button(cut, "Save"));
        Assert.Contains("Voice profile updated to version 7.", cut.Markup);
    }

    [Fact]
    public async Task Patterns_add_move_remove_save_and_revert()
    {
        var cut = RenderVoice();
        await Tab(cut, "Patterns");
        await Click(Button(cut, "+ Add"));
        // + Add makes pattern_3, and the second input of its row is filled.
        await Change(cut.Find("#voice-rule-corePatterns-pattern_3 input:nth-child(2)"), "Warm close");
        await Click(cut.Find("#voice-rule-corePatterns-short_sentences button[title='Move down']"));
        await Click(cut.Find("#voice-rule-antiPatterns-anti_1 button.text-danger"));
        await Click(Button(cut, "Save All Changes"));
        Assert.Contains("Patterns and rules saved.", cut.Markup);
        var saved = (await VoiceRepo.GetByIdAsync(1))!;
        // short_sentences started first, so moving it down puts reason_first ahead; the new
        // pattern comes last.
        Assert.Equal(new[] { "reason_first", "short_sentences", "pattern_3" },
            System.Text.Json.JsonDocument.Parse(saved.CorePatterns!).RootElement.EnumerateArray().Select(e => e.GetProperty("id").GetString()));
        Assert.DoesNotContain("anti_1", saved.AntiPatterns);
        Assert.Equal(5, saved.Version);

        await VoiceRepo.UpdateContentAsync(1, "Theirs", 5);
        await Change(cut.Find("#voice-rule-styleRules-style_2 textarea"), "Edited");
        await Click(cut.Find("#voice-rule-styleRules-style_1 button.text-danger"));
        await Click(Button(cut, "Save All Changes"));
        Assert.Contains("Not saved: the profile changed since this page loaded it", cut.Markup);
        // Revert drops the unsaved edits and reloads the stored rules at version 6, so the
        // repeated save lands as version 7.
        await Click(Button(cut, "Revert"));
        Assert.NotNull(cut.Find("#voice-rule-styleRules-style_1"));
        Assert.Contains("Click any field to edit inline", cut.Markup);
        Assert.Equal("Keep emails under 120 words.", cut.Find("#voice-rule-styleRules-style_2 textarea").GetAttribute("value"));
        await Click(cut.Find("#voice-rule-styleRules-style_1 button.text-danger"));
        await Click(Button(cut, "Save All Changes"));
        Assert.Contains("Patterns and rules saved.", cut.Markup);
        Assert.Equal(7, (await VoiceRepo.GetByIdAsync(1))!.Version);
    }

    [Fact]
    public async Task Refinements_apply_dismiss_show_expired_and_fill_the_change_log()
    {
        var cut = RenderVoice();
        // The tab badge reads 2 while three refinements are listed and one expired refinement is
        // hidden.
        Assert.Equal("2", cut.Find(".nav-tabs .badge").TextContent);
        await Tab(cut, "Pending Refinements");
        Assert.Equal(3, cut.FindAll(".fw-semibold.mt-2").Count);
        Assert.Contains("1 expired hidden", cut.Markup);

        await Click(cut.FindAll("button").First(b => b.TextContent == "Apply"));
        Assert.Contains("Refinement applied and merged into profile.", cut.Markup);
        var content = (await VoiceRepo.GetByIdAsync(1))!.Content;
        // Applying adds a REFINED marker comment and a Learned line at the very end of the
        // content.
        Assert.Matches(@"<!-- REFINED: \d{4}-\d\d-\d\d -->\n\*\*\[Learned \d{4}-\d\d-\d\d\]\*\* Say ""thanks"" rather than ""thank you so much"".$", content);
        await Click(Button(cut, "Dismiss"));
        // After one apply and one dismiss, the pending badge is gone from the tab.
        Assert.DoesNotContain("Pending Refinements <span", cut.Find(".nav-tabs").InnerHtml);
        await Change(cut.Find("#show-expired-refinements"), true);
        Assert.Equal(4, cut.FindAll(".fw-semibold.mt-2").Count);

        await Tab(cut, "Change Log");
        var entries = cut.FindAll(".b3-card.mb-2");
        Assert.Equal(5, entries.Count);
        // The applied and dismissed refinements head the log, with the applied one first.
        Assert.Contains("Applied", entries[0].TextContent);
        Assert.Contains("Dismissed", entries[1].TextContent);
        Assert.Contains("resolved", entries[0].TextContent);
        Assert.Contains(entries, e => e.TextContent.Contains("your update") && e.TextContent.Contains("draft edit"));
    }

    [Fact]
    public void Focus_opens_the_tab_and_flashes_the_element()
    {
        var cut = RenderVoice("?owner=Jordan&focus=voice-rule-styleRules-style_2");
        Assert.Contains("active", cut.FindAll(".nav-tabs button").First(b => b.TextContent.Contains("Patterns")).ClassName);
        Assert.NotNull(cut.Find("#voice-rule-styleRules-style_2"));
        // The flash call comes after rendering, so the test waits for the module call carrying the
        // rule's id.
        cut.WaitForAssertion(() => Assert.Equal("voice-rule-styleRules-style_2", Module.VerifyInvoke("scrollToAndFlash").Arguments[0]));

        // A section id needs no tab switch; its element is present on the default view.
        var section = RenderVoice("?focus=voice-section-openings");
        Assert.NotNull(section.Find("#voice-section-openings"));
    }
}
