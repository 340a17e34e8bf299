/*
 * Tests the voice profile services directly: amendment batches that edit content and pattern
 * lists, the stored rewrite session with its expiry, and the catalog that names and finds rules
 * and sections. An amendment batch either applies every edit, raises the version and writes one
 * change-log entry, or fails as a whole. A failed batch returns a "Not applied: " error and leaves
 * the profile as it was.
 */
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Tests;

public class VoiceRulesTests : VoiceTest
{
    public VoiceRulesTests(CrmFixture fixture) : base(fixture) { }

    private VoiceProfileAmendmentCommands Amendments => Services.GetRequiredService<VoiceProfileAmendmentCommands>();

    [Fact]
    public async Task Amendments_apply_every_operation_and_log_the_update()
    {
        var review = new VoiceUpdateReview
        {
            Summary = "Six edits.",
            Edits = new()
            {
                new() { Op = "replace", Anchor = "Plain, warm and direct.", Text = "Plain and direct." },
                new() { Op = "insert_after", Anchor = "## Openings", Text = "Lead with their name." },
                new() { Op = "append", Text = "## Extra\nOne more." },
                new() { Op = "add_rule", List = "styleRules", ID = "style_3", Text = "Sign with a first name." },
                new() { Op = "update_rule", List = "corePatterns", ID = "reason_first", Text = "Say why first." },
                new() { Op = "remove_rule", List = "antiPatterns", ID = "anti_2" },
            },
        };
        // Profile 1 starts at version 4, so one saved batch brings it to 5.
        var result = await Amendments.Apply(1, "the update", review);
        Assert.Equal((null, 5), (result.Error, result.NewVersion));
        var p = (await VoiceRepo.GetByIdAsync(1))!;
        // replace swaps only the anchor text in place, insert_after puts the new line right under
        // the anchor, and append adds a blank line and the text at the end.
        Assert.Contains("## Tone\nPlain and direct. Write", p.Content);
        Assert.Contains("## Openings\nLead with their name.\nStart with the reason", p.Content);
        Assert.EndsWith("No \"Best regards\".\n\n## Extra\nOne more.", p.Content);
        Assert.Equal("Sign with a first name.", VoicePatternCatalog.Resolve(p, "styleRules", "style_3")!.FullText);
        // update_rule keeps the rule's label and replaces its text; FullText joins them as label,
        // colon and text.
        Assert.Equal("Reason first: Say why first.", VoicePatternCatalog.Resolve(p, "corePatterns", "reason_first")!.FullText);
        Assert.Null(VoicePatternCatalog.Resolve(p, "antiPatterns", "anti_2"));
        var log = (await VoiceRepo.GetChangeLogAsync(1))[0];
        // The newest log entry holds the review summary and the text passed to Apply.
        Assert.Equal(("update", "manual", "Six edits.", "the update"), (log.EntryType, log.Source, log.Summary, log.Detail));
    }

    [Fact]
    public async Task An_edit_that_cannot_be_made_saves_nothing()
    {
        foreach (var edit in new VoiceProfileEdit[]
        {
            new() { Op = "replace", Anchor = "words no longer there", Text = "x" },
            new() { Op = "add_rule", List = "antiPatterns", ID = "anti_1", Text = "x" },
            new() { Op = "remove_rule", List = "styleRules", ID = "missing" },
            new() { Op = "add_rule", List = "elsewhere", ID = "x" },
        })
        {
            // Each bad edit follows a valid append, and the version check below shows the append
            // was not saved either.
            var result = await Amendments.Apply(1, "u", new VoiceUpdateReview { Edits = { new() { Op = "append", Text = "fine" }, edit } });
            Assert.StartsWith("Not applied: ", result.Error);
        }
        // An insert_after with a missing anchor names that anchor in its error.
        Assert.Contains("no longer contains \"words no longer there\"", (await Amendments.Apply(1, "u", new VoiceUpdateReview { Edits = { new() { Op = "insert_after", Anchor = "words no longer there" } } })).Error);
        Assert.Equal(4, (await VoiceRepo.GetByIdAsync(1))!.Version);
        Assert.DoesNotContain((await VoiceRepo.GetChangeLogAsync(1)), e => e.Detail == "u");
        Assert.Equal("That voice profile no longer exists.", (await Amendments.Apply(99, "u", new VoiceUpdateReview())).Error);
    }

    [Fact]
    public void A_stored_session_comes_back_only_for_its_profile_while_fresh()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        var session = new VoiceRewriteSession
        {
            ProfileID = 1, Text = "hi", Original = "hi", AIRewrite = "Hi.", Edit = "Hi!", SavedAtUTC = now,
            Applied = { new() { List = "styleRules", ID = "style_1", Note = "n" } },
            Coach = new() { ConversationID = "c1", Turns = { new() { FromUser = true, Text = "q" } }, SentUpdates = { "p" } },
        };
        // A session lasts seven days from SavedAtUTC: at six days it loads, at exactly seven it
        // does not.
        var back = VoiceRewriteSession.FromJson(session.ToJson(), 1, now.AddDays(6))!;
        Assert.Equal(session.ToJson(), back.ToJson());
        Assert.Equal(now.AddDays(7), back.ExpiresAtUTC);
        Assert.Null(VoiceRewriteSession.FromJson(session.ToJson(), 1, now.AddDays(7)));
        // A session stored for profile 1 is not returned for profile 2, and malformed or null JSON
        // gives nothing.
        Assert.Null(VoiceRewriteSession.FromJson(session.ToJson(), 2, now));
        Assert.Null(VoiceRewriteSession.FromJson("{not json", 1, now));
        Assert.Null(VoiceRewriteSession.FromJson(null, 1, now));
        // A session with only whitespace text is empty; any rewrite makes it non-empty.
        Assert.True(new VoiceRewriteSession { Text = "  " }.IsEmpty);
        Assert.False(new VoiceRewriteSession { AIRewrite = "x" }.IsEmpty);
    }

    [Fact]
    public async Task The_catalog_names_and_finds_rules_and_sections()
    {
        // Ids lowercase the heading, drop the leading hashes, fold spaces and symbols into one
        // hyphen, and add the ordinal only from 2 up, so "## Tone & Style" as the second such
        // heading becomes "voice-section-tone-style-2".
        Assert.Equal("voice-section-tone-style-2", VoicePatternCatalog.SectionElementID("## Tone & Style", 2));
        Assert.Equal("voice-section-tone", VoicePatternCatalog.SectionElementID("### Tone", 1));
        Assert.True(VoicePatternCatalog.IsSectionElementID("voice-section-tone"));
        Assert.False(VoicePatternCatalog.IsRuleElementID("voice-section-tone"));
        Assert.True(VoicePatternCatalog.IsRuleElementID(VoicePatternCatalog.RuleElementID("antiPatterns", "anti_1")));
        // A heading line needs one to six hashes followed by a space.
        Assert.Equal(new[] { true, true, false, false }, new[] { "# A", "###### A", "#A", "####### A" }.Select(VoicePatternCatalog.IsHeadingLine));

        var jordan = (await VoiceRepo.GetByIdAsync(1))!;
        var section = VoicePatternCatalog.Resolve(jordan, "section", "openings")!;
        Assert.Equal(("voice-section-openings", "Openings"), (section.ElementID, section.Label));
        Assert.StartsWith("## Openings\nStart with the reason", section.FullText);
        // A section's text runs only to the next heading, so the Sign-offs section is not part of
        // it.
        Assert.DoesNotContain("Sign-offs", section.FullText);
        Assert.Equal("Short sentences", VoicePatternCatalog.Resolve(jordan, "corePatterns", "short_sentences")!.Label);
        Assert.Null(VoicePatternCatalog.Resolve(jordan, "corePatterns", "postscript"));
        Assert.Null(VoicePatternCatalog.Resolve(jordan, "section", "Nowhere"));
        // Unparsable rule JSON yields null instead of an exception.
        Assert.Null(VoicePatternCatalog.Resolve(new VoiceProfileRecord { AntiPatterns = "not json" }, "antiPatterns", "anti_1"));
        // The vendor prefix and the trailing digit group are dropped, words are capitalized, and
        // "2-1" reads as 2.1.
        Assert.Equal("Voice Coach 2.1", ModelDisplayName.For("vendor/voice-coach-2-1-20261201"));
    }
}
