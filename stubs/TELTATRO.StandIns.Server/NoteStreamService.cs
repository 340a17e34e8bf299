// Stand-in for the note-stream service: keeps each record's stream, its notes and their uploaded
// files in the shared entity table. Not the real service.
using System.Text.Json;
using TELTATRO.Data.Core;

namespace TELTATRO.StandIns.Server;

public class NoteStream : PersistableEntityMinimal
{
    public string TypeName { get; set; } = "";
    public string? FriendlyID { get; set; }
    public List<StreamNote> Notes { get; set; } = new();
}

public class StreamNote
{
    public Guid NoteID { get; set; }
    public string Note { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedOn { get; set; }
    public string Type { get; set; } = "";
    public List<JsonElement> Attachments { get; set; } = new();
}

public class NoteFile : PersistableEntityMinimal
{
    public string ContentType { get; set; } = "";
    public string Base64 { get; set; } = "";
}

public static class NoteStreamService
{
    private record CreateStream(Guid RecordID, string? FriendlyID, string TypeName);
    private record SaveNote(Guid RecordID, StreamNote NoteEvent);
    private record Upload(string UploadedFileContent, string? ContentType);
    private record AddAttachment(Guid RecordID, Guid NoteID, JsonElement Attachment);

    public static void Map(WebApplication app)
    {
        app.MapGet("/{tenant}/note-stream/{recordID:guid}/exists", async (string tenant, Guid recordID, CrmBackend b) =>
            await b.Repo<NoteStream>(tenant).GetByID(recordID) != null);

        app.MapGet("/{tenant}/note-stream/{recordID:guid}/notes", async (string tenant, Guid recordID, CrmBackend b) =>
            (await b.Repo<NoteStream>(tenant).GetByID(recordID))?.Notes.OrderByDescending(n => n.CreatedOn).ToList() ?? new());

        app.MapPost("/NoteStreamCommands/{tenant}/CreateNoteStreamForRecord", async (string tenant, CreateStream c, CrmBackend b) =>
        {
            var streams = b.Repo<NoteStream>(tenant);
            if (await streams.GetByID(c.RecordID) != null) return Results.Conflict("The record has a stream already");
            await streams.Create(new NoteStream { _id = c.RecordID, TypeName = c.TypeName, FriendlyID = c.FriendlyID });
            return Results.Ok();
        });

        app.MapPost("/NoteStreamCommands/{tenant}/SaveNote", (string tenant, SaveNote c, CrmBackend b) =>
            OnStream(b, tenant, c.RecordID, s => { s.Notes.Add(c.NoteEvent); return true; }));

        app.MapPost("/NoteStreamCommands/{tenant}/AddNoteAttachment", (string tenant, AddAttachment c, CrmBackend b) =>
            OnStream(b, tenant, c.RecordID, s =>
            {
                var note = s.Notes.FirstOrDefault(n => n.NoteID == c.NoteID);
                note?.Attachments.Add(c.Attachment);
                return note != null;
            }));

        // Stores the upload and answers the attachment's description, which AddNoteAttachment
        // then carries.
        app.MapPost("/NoteFile/AddingThumbnail/{tenant}/{typeName}/{recordID:guid}", async (string tenant, Upload u, CrmBackend b) =>
        {
            var file = new NoteFile { _id = Guid.NewGuid(), ContentType = u.ContentType ?? "application/octet-stream", Base64 = u.UploadedFileContent };
            await b.Repo<NoteFile>(tenant).Create(file);
            return Results.Ok(new { FileID = file._id, file.ContentType, SizeBytes = Convert.FromBase64String(u.UploadedFileContent).Length, Url = $"NoteFile/{tenant}/{file._id}" });
        });

        app.MapGet("/NoteFile/{tenant}/{fileID:guid}", async (string tenant, Guid fileID, CrmBackend b) =>
            await b.Repo<NoteFile>(tenant).GetByID(fileID) is { } f ? Results.File(Convert.FromBase64String(f.Base64), f.ContentType) : Results.NotFound());
    }

    private static async Task<IResult> OnStream(CrmBackend b, string tenant, Guid recordID, Func<NoteStream, bool> change)
    {
        var streams = b.Repo<NoteStream>(tenant);
        var stream = await streams.GetByID(recordID);
        if (stream == null || !change(stream)) return Results.NotFound();
        await streams.Update(stream);
        return Results.Ok();
    }
}
