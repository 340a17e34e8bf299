/*
 * Tests the opportunity note stream component. Opening the add-note modal, picking a type,
 * attaching a file and saving puts the note and a download link in the timeline. Empty notes,
 * oversized files and a refused save leave an error in the modal. The failure case adds a handler
 * to the component's named client, so only the save call fails while listing calls still reach the
 * fixture server.
 */
using Microsoft.AspNetCore.Components.Forms;
using TELTATRO.CRM.UI.Components;

namespace TELTATRO.CRM.Tests;

public class NoteStreamTests : CrmTest
{
    /// <summary>
    /// The test expects Meeting, the option whose third argument is true, to be preselected when
    /// the modal opens.
    /// </summary>
    private static readonly List<OpportunityNoteStream.NoteTypeOption> Types = new()
    {
        new("Call", "Call", false), new("Meeting", "Meeting", true),
    };

    public NoteStreamTests(CrmFixture fixture) : base(fixture) { }

    private IRenderedComponent<OpportunityNoteStream> RenderStream() => Render<OpportunityNoteStream>(p => p
        .Add(c => c.OpportunityID, Guid.Parse("e0000000-0000-4000-8000-000000000001"))
        .Add(c => c.OpportunityName, "Acme fleet dispatch").Add(c => c.NoteTypes, Types));

    [Fact]
    public async Task A_note_with_a_file_shows_in_the_timeline()
    {
        var cut = RenderStream();
        cut.WaitForAssertion(() => Assert.Contains("No notes yet.", cut.Markup));
        await Click(Button(cut, "+ Add Note"));
        Assert.Equal("Meeting", cut.Find("select").GetAttribute("value"));
        await Change(cut.Find("select"), "Call");
        await Change(cut.Find("textarea"), "Called Dana about the pilot.");
        // Runs the upload on the renderer's dispatcher; 3000 bytes is about 2.93 KB and reads as
        // "2 KB", so the shown size is cut down to whole kilobytes.
        await cut.InvokeAsync(() => cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[3000], "scan.png", contentType: "image/png")));
        Assert.Contains("scan.png (2 KB)", cut.Markup);
        await Click(cut.Find(".modal-footer .btn-primary"));

        Assert.DoesNotContain("modal", cut.Markup);
        var note = cut.Find(".note");
        Assert.Contains("Called Dana about the pilot.", note.TextContent);
        Assert.Contains("Call", note.QuerySelector(".badge")!.TextContent);
        var link = note.QuerySelector(".note-attachment")!;
        Assert.Contains("image/png (2 KB)", link.TextContent);
        using var http = new HttpClient();
        // The href must be absolute because this client has no base address, and the download must
        // return all 3000 uploaded bytes.
        Assert.Equal(3000, (await http.GetByteArrayAsync(link.GetAttribute("href"))).Length);
    }

    [Fact]
    public async Task An_empty_note_and_an_oversized_file_are_refused_and_a_refused_save_keeps_the_note()
    {
        // Registered before rendering so the component's named client is built with this handler.
        Services.AddHttpClient("NoteStreamDirectClient").AddHttpMessageHandler(() => new RefuseSaveNote());
        var cut = RenderStream();
        cut.WaitForAssertion(() => Assert.Contains("No notes yet.", cut.Markup));
        await Click(Button(cut, "+ Add Note"));
        await cut.InvokeAsync(() => cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[9 * 1024 * 1024], "big.pdf", contentType: "application/pdf")));
        Assert.Contains("File must be under 8 MB.", cut.Find(".alert-danger").TextContent);
        await Click(cut.Find(".modal-footer .btn-primary"));
        Assert.Contains("Enter content or attach a file.", cut.Find(".alert-danger").TextContent);
        using var http = new HttpClient { BaseAddress = new Uri(Fixture.ServerUrl) };
        // The service still reports no note for this opportunity, so neither refused attempt
        // stored anything.
        Assert.Equal("false", await http.GetStringAsync("ARM/note-stream/e0000000-0000-4000-8000-000000000001/exists"));

        await Change(cut.Find("textarea"), "Call back Friday.");
        await Click(cut.Find(".modal-footer .btn-primary"));
        Assert.Contains("Failed to save note", cut.Find(".alert-danger").TextContent);
        // A refused save leaves the modal open with the typed text still in place.
        Assert.Equal("Call back Friday.", cut.Find(".modal textarea").GetAttribute("value"));
    }

    /// <summary>The note-stream service answering SaveNote with an error status.</summary>
    private sealed class RefuseSaveNote : DelegatingHandler
    {
        /// <summary>
        /// Answers 503 for any path ending in /SaveNote and passes every other request on to the
        /// inner handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.AbsolutePath.EndsWith("/SaveNote") ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)) : base.SendAsync(request, ct);
    }
}
