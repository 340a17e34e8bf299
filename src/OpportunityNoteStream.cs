/*
 * Renders a notes card for one opportunity: a header with an add button, a dismissible error
 * alert, a timeline component showing the record's notes, and a modal dialog for writing a new
 * note. Dialog input (note type, rich text content and an optional file held in memory as base64)
 * lives in private fields that the render tree reads and the event handlers write. Saving checks
 * whether a note stream exists for the opportunity and creates it if not, then posts the note, and
 * if a file was picked, uploads it and attaches the result to the same note. Afterwards it closes
 * the dialog, waits briefly and asks the captured timeline to reload its events.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NS.UI.Components;
using Syncfusion.Blazor.RichTextEditor;

namespace TELTATRO.CRM.UI.Components
{
    /// <summary>
    /// Compact Note Stream panel for an Opportunity record.
    /// </summary>
    public class OpportunityNoteStream : ComponentBase
    {
        /// <summary>
        /// Set by the reference capture during rendering, so it stays null until the first render
        /// has run; SubmitNote checks for null before refreshing.
        /// </summary>
        NoteStreamTimelineForRecord? _timeline;

        /// <summary>
        /// When non-null, an alert with this text is rendered above the timeline; the alert's close
        /// button and a successful submit both set it back to null.
        /// </summary>
        private string? _errorMessage;

        // Local note dialog state
        private List<ToolbarItemModel> _toolbarItems = new List<ToolbarItemModel>()
        {
            new ToolbarItemModel { Command = ToolbarCommand.Bold, Tooltip = "Bold" },
            new ToolbarItemModel { Command = ToolbarCommand.Italic, Tooltip = "Italic" },
            new ToolbarItemModel { Command = ToolbarCommand.Underline, Tooltip = "Underline" },
            new ToolbarItemModel { Command = ToolbarCommand.FontSize, Tooltip = "Font Size" },
            new ToolbarItemModel { Command = ToolbarCommand.FontColor, Tooltip = "Font Color" },
            new ToolbarItemModel { Command = ToolbarCommand.BackgroundColor, Tooltip = "Background Color" },
            new ToolbarItemModel { Command = ToolbarCommand.BulletFormatList, Tooltip = "Bullet List" },
            new ToolbarItemModel { Command = ToolbarCommand.NumberFormatList, Tooltip = "Numbered List" },
            new ToolbarItemModel { Command = ToolbarCommand.Separator },
            new ToolbarItemModel { Command = ToolbarCommand.CreateLink, Tooltip = "Link" },
            new ToolbarItemModel { Command = ToolbarCommand.Image, Tooltip = "Image" },
            new ToolbarItemModel { Command = ToolbarCommand.CreateTable, Tooltip = "Table" },
            new ToolbarItemModel { Command = ToolbarCommand.Separator },
            new ToolbarItemModel { Command = ToolbarCommand.ClearFormat, Tooltip = "Clear Formatting" },
            new ToolbarItemModel { Command = ToolbarCommand.SourceCode, Tooltip = "Source Code" }
        };

        /// <summary>
        /// Controls whether the modal markup is emitted at all; the header button sets it and
        /// CloseDialog clears it.
        /// </summary>
        private bool _addNoteVisible = false;
        /// <summary>
        /// True while SubmitNote is running; it disables the Save button and shows the spinner.
        /// </summary>
        private bool _isSaving = false;
        /// <summary>
        /// Keeps "General" only when NoteTypes is empty; otherwise OnInitialized and CloseDialog
        /// replace it with the default option's Value.
        /// </summary>
        private string _selectedNoteType = "General";
        private string? _noteContent;
        private string? _fileName;
        /// <summary>
        /// Size in bytes of the picked file; the dialog divides it by 1024 for display.
        /// </summary>
        private long _fileSize;
        /// <summary>
        /// The whole picked file encoded as base64; a non-empty value counts as attached content in
        /// SubmitNote and triggers the upload step.
        /// </summary>
        private string? _fileBase64;
        private string? _fileContentType;

        /// <summary>
        /// The integer passed with each builder call is a fixed sequence number for that position,
        /// which Blazor uses to diff renders; reused numbers inside the foreach and if blocks are
        /// expected because they mark the same source position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card shadow-sm border-0");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "card-header bg-white fw-semibold d-flex justify-content-between align-items-center");
            __builder.AddMarkupContent(4, "\n        Notes\n        ");
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "class", "btn btn-sm btn-success");
            // Only flips the flag; because this is an EventCallback on this component, Blazor
            // re-renders afterwards and the modal appears.
            __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _addNoteVisible = true));
            __builder.AddContent(8, "+ Add Note");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n    ");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "card-body");

            if (_errorMessage is not null)
            {
                __builder.OpenElement(12, "div");
                __builder.AddAttribute(13, "class", "alert alert-danger py-2 small");
                __builder.AddContent(14, _errorMessage);
                __builder.AddContent(15, " ");
                __builder.OpenElement(16, "button");
                __builder.AddAttribute(17, "type", "button");
                __builder.AddAttribute(18, "class", "btn-close");
                __builder.AddAttribute(19, "style", "font-size:0.6em;");
                __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorMessage = null));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenComponent<NoteStreamTimelineForRecord>(21);
            // The tenant code here matches the "ARM" segment hard-coded in every request path in
            // SubmitNote.
            __builder.AddComponentParameter(22, "TenantCode", "ARM");
            __builder.AddComponentParameter(23, "RecordID", OpportunityID);
            __builder.AddComponentParameter(24, "RecordFriendlyID", OpportunityName);
            __builder.AddComponentParameter(25, "RecordTypeName", "Opportunity");
            __builder.AddComponentParameter(26, "AreDetailsHidden", false);
            __builder.AddComponentParameter(27, "ShowTimeOfDay", true);
            __builder.AddComponentParameter(28, "LoadEventsOnRender", true);
            __builder.AddComponentParameter(29, "CollapseEventsAfterThisMany", 12);
            __builder.AddComponentParameter(30, "HideHeader", true);
            // The timeline's own header and add button are hidden because this component supplies
            // its own header button and dialog.
            __builder.AddComponentParameter(31, "HideAddButton", true);
            __builder.AddComponentParameter(32, "CreatedByUserName", "noteuser");
            __builder.AddComponentParameter(33, "IsPhone", false);
            // The captured instance is what SubmitNote calls RefreshEvents on after a save.
            __builder.AddComponentReferenceCapture(34, __value => _timeline = (NoteStreamTimelineForRecord)__value);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();

            if (_addNoteVisible)
            {
                __builder.OpenElement(35, "div");
                __builder.AddAttribute(36, "class", "modal d-block");
                __builder.AddAttribute(37, "tabindex", "-1");
                __builder.AddAttribute(38, "style", "background:rgba(0,0,0,.4)");
                __builder.OpenElement(39, "div");
                __builder.AddAttribute(40, "class", "modal-dialog modal-lg modal-dialog-centered");
                __builder.OpenElement(41, "div");
                __builder.AddAttribute(42, "class", "modal-content");
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "modal-header");
                __builder.OpenElement(45, "h6");
                __builder.AddAttribute(46, "class", "modal-title");
                // The fixed prefix is added as markup, while OpportunityName is added as content
                // so it is rendered as encoded text.
                __builder.AddMarkupContent(47, "Add Note — ");
                __builder.AddContent(48, OpportunityName);
                __builder.CloseElement();
                __builder.AddMarkupContent(49, "\n                    ");
                __builder.OpenElement(50, "button");
                __builder.AddAttribute(51, "type", "button");
                __builder.AddAttribute(52, "class", "btn-close");
                __builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(54, "\n                ");
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "modal-body");
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "mb-3");
                __builder.AddMarkupContent(59, "<label class=\"form-label small fw-semibold\">Note Type</label>\n                        ");
                __builder.OpenElement(60, "select");
                __builder.AddAttribute(61, "class", "form-select form-select-sm");
                __builder.AddAttribute(62, "value", BindConverter.FormatValue(_selectedNoteType));
                // Together with SetUpdatesAttributeName this is a two-way binding: the select
                // shows _selectedNoteType and each change event writes the chosen option value
                // back into it.
                __builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, __value => _selectedNoteType = __value, _selectedNoteType));
                __builder.SetUpdatesAttributeName("value");

                // Options come straight from NoteTypes in list order; with an empty list the
                // select has no options.
                foreach (var type in NoteTypes)
                {
                    __builder.OpenElement(64, "option");
                    __builder.AddAttribute(65, "value", type.Value);
                    __builder.AddContent(66, type.Label);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\n                    ");
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "mb-3");
                __builder.AddMarkupContent(70, "<label class=\"form-label small fw-semibold\">Content</label>\n                        ");
                __builder.OpenComponent<SfRichTextEditor>(71);
                __builder.AddComponentParameter(72, "Height", "200px");
                __builder.AddComponentParameter(73, "Placeholder", "Enter note...");
                __builder.AddComponentParameter(74, "Value", _noteContent);
                // Two-way binding for the editor: each change the editor reports is stored in
                // _noteContent, which SubmitNote later sends as the note body.
                __builder.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _noteContent = __value, _noteContent)));
                __builder.AddComponentParameter(76, "ValueExpression", (System.Linq.Expressions.Expression<Func<string?>>)(() => _noteContent));
                // The editor's toolbar is configured through this child component, which receives
                // the shared _toolbarItems list.
                __builder.AddAttribute(77, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<RichTextEditorToolbarSettings>(78);
                    __builder2.AddComponentParameter(79, "Items", _toolbarItems);
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\n                    ");
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "mb-3");
                __builder.AddMarkupContent(83, "<label class=\"form-label small fw-semibold\">Attach Image (optional)</label>\n                        ");
                __builder.OpenComponent<InputFile>(84);
                __builder.AddComponentParameter(85, "class", "form-control form-control-sm");
                __builder.AddComponentParameter(86, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelected));
                // The accept value only filters the browser's file picker; the size limit is
                // enforced in OnFileSelected.
                __builder.AddComponentParameter(87, "accept", "image/*,.pdf,.docx,.xlsx");
                __builder.CloseComponent();

                if (_fileName is not null)
                {
                    __builder.OpenElement(88, "small");
                    __builder.AddAttribute(89, "class", "text-muted");
                    __builder.AddContent(90, _fileName);
                    __builder.AddContent(91, " (");
                    // Integer division, so the display rounds down: a 1,500-byte file shows as 1
                    // KB and anything under 1,024 bytes shows as 0 KB.
                    __builder.AddContent(92, _fileSize / 1024);
                    __builder.AddContent(93, " KB)");
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(94, "\n                ");
                __builder.OpenElement(95, "div");
                __builder.AddAttribute(96, "class", "modal-footer");
                __builder.OpenElement(97, "button");
                __builder.AddAttribute(98, "class", "btn btn-sm btn-secondary");
                __builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
                __builder.AddContent(100, "Cancel");
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\n                    ");
                __builder.OpenElement(102, "button");
                __builder.AddAttribute(103, "class", "btn btn-sm btn-primary");
                // The lambda returns SubmitNote's task, so Blazor re-renders at its first await
                // (showing the spinner and disabled button) and again when it completes.
                __builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SubmitNote()));
                __builder.AddAttribute(105, "disabled", _isSaving);

                if (_isSaving)
                {
                    __builder.AddMarkupContent(106, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                }

                __builder.AddMarkupContent(107, "                        Save Note\n                    ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        /// <summary>
        /// EditorRequired only makes the Razor tooling warn when the parameter is omitted; an
        /// omitted value would still arrive as Guid.Empty.
        /// </summary>
        [Parameter, EditorRequired]
        public Guid OpportunityID { get; set; }
        [Parameter]
        public string? OpportunityName { get; set; }
        [Parameter]
        public List<NoteTypeOption> NoteTypes { get; set; } = new();

        /// <summary>
        /// Picks the first option marked IsDefault, else the first option; for example, options
        /// Call (false) and Meeting (true) select "Meeting", and an empty list leaves "General" in
        /// place.
        /// </summary>
        protected override void OnInitialized()
        {
            var def = NoteTypes.FirstOrDefault(t => t.IsDefault) ?? NoteTypes.FirstOrDefault();
            if (def is not null) _selectedNoteType = def.Value;
        }

        /// <summary>
        /// Files over 8 MB are rejected before any of the previous file's fields are touched, so an
        /// earlier valid selection stays in place beside the error.
        /// </summary>
        private async Task OnFileSelected(InputFileChangeEventArgs e)
        {
            var file = e.File;
            // 8 * 1024 * 1024 is 8,388,608 bytes; a file of exactly that size passes.
            if (file.Size > 8 * 1024 * 1024) { _errorMessage = "File must be under 8 MB."; return; }

            _fileName = file.Name;
            _fileSize = file.Size;
            _fileContentType = file.ContentType;
            using var ms = new MemoryStream();
            // The stream's maximum is the same 8 MB, so a file that passed the check above reads
            // without exceeding it.
            await using var stream = file.OpenReadStream(8 * 1024 * 1024);
            await stream.CopyToAsync(ms);
            // The file is buffered twice (stream copy, then ToArray) and the base64 text is about
            // a third larger: an 8,388,608-byte file becomes 11,184,812 characters.
            _fileBase64 = Convert.ToBase64String(ms.ToArray());
        }

        private async Task SubmitNote()
        {
            // A note needs either non-whitespace content or a file; whitespace-only text with no
            // file stops here without any request.
            if (string.IsNullOrWhiteSpace(_noteContent) && string.IsNullOrEmpty(_fileBase64))
            {
                _errorMessage = "Enter content or attach a file.";
                return;
            }

            _isSaving = true;
            _errorMessage = null;

            try
            {
                // The request paths below are relative, so they depend on this named client's base
                // address.
                var client = HttpClientFactory.CreateClient("NoteStreamDirectClient");
                // The same id is used in SaveNote and in AddNoteAttachment, which is how the
                // uploaded file is tied to the note just saved.
                var noteID = Guid.NewGuid();

                // Step 1: Ensure stream exists by posting CreateNoteStreamForRecord — but only if it doesn't
                var existsResp = await client.GetAsync($"ARM/note-stream/{OpportunityID}/exists");
                var existsJson = await existsResp.Content.ReadAsStringAsync();
                // Existence is decided from the body text alone: any body containing "true", in
                // any letter case, counts as an existing stream.
                bool exists = existsJson.Contains("true", StringComparison.OrdinalIgnoreCase);

                if (!exists)
                {
                    // The creation response is not inspected, so SaveNote is attempted whether or
                    // not this call succeeded.
                    await client.PostAsJsonAsync("NoteStreamCommands/ARM/CreateNoteStreamForRecord", new
                    {
                        AggregateID  = Guid.NewGuid(),
                        RecordID     = OpportunityID,
                        TenantCode   = "ARM",
                        CreatedByUserName = "noteuser",
                        Identifier   = OpportunityID,
                        FriendlyID   = OpportunityName,
                        TypeName     = "Opportunity"
                    });
                }

                // Step 2: Save the note with the caller-determined type
                (await client.PostAsJsonAsync("NoteStreamCommands/ARM/SaveNote", new
                {
                    AggregateID = Guid.NewGuid(),
                    RecordID    = OpportunityID,
                    Username    = "noteuser",
                    NoteEvent   = new
                    {
                        NoteID      = noteID,
                        Note        = _noteContent ?? "",
                        CreatedBy   = "noteuser",
                        CreatedOn   = DateTime.UtcNow,
                        Type        = _selectedNoteType,
                        Attachments = Array.Empty<object>()
                    }
                })).EnsureSuccessStatusCode();

                // Step 3: Upload the attached file if present
                if (!string.IsNullOrEmpty(_fileBase64))
                {
                    // Sends the base64 content and its content type; if this call does not
                    // succeed, the attachment step is skipped and the saved note stays without the
                    // file.
                    var thumbResponse = await client.PostAsJsonAsync(
                        $"NoteFile/AddingThumbnail/ARM/Opportunity/{OpportunityID}",
                        new { UploadedFileContent = _fileBase64, ContentType = _fileContentType });

                    if (thumbResponse.IsSuccessStatusCode)
                    {
                        // The response JSON is passed through unchanged as the attachment body of
                        // the next command.
                        var thumbData = await thumbResponse.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
                        await client.PostAsJsonAsync("NoteStreamCommands/ARM/AddNoteAttachment", new
                        {
                            AggregateID = Guid.NewGuid(),
                            RecordID    = OpportunityID,
                            Username    = "noteuser",
                            NoteID      = noteID,
                            Attachment  = thumbData
                        });
                    }
                }

                // Runs only after the note was saved, so a failure in the steps before leaves the
                // dialog open with the user's input intact.
                CloseDialog();

                // Give the server a moment to process, then explicitly refresh
                await Task.Delay(500);

                // Explicitly refresh the timeline events
                if (_timeline is not null)
                {
                    // CancellationToken.None means this refresh cannot be cancelled from here.
                    await _timeline.RefreshEvents(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown in the alert; if the failure happened in the refresh
                // after CloseDialog, the note may already be saved and the dialog is already
                // closed.
                _errorMessage = "Failed to save note: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the validation-free success path and caught
                // failures, so the Save button is re-enabled.
                _isSaving = false;
            }
        }

        /// <summary>
        /// Clears all dialog input and restores the default note type with the same rule as
        /// OnInitialized; _errorMessage is left as it is.
        /// </summary>
        private void CloseDialog()
        {
            _addNoteVisible = false;
            // Reset to an empty string rather than null; both are treated the same by the
            // whitespace check in SubmitNote.
            _noteContent = "";
            _fileName = null;
            _fileBase64 = null;
            _fileContentType = null;
            _fileSize = 0;
            // Reset to default type
            var def = NoteTypes.FirstOrDefault(t => t.IsDefault) ?? NoteTypes.FirstOrDefault();
            if (def is not null) _selectedNoteType = def.Value;
        }

        [Inject]
        private IHttpClientFactory HttpClientFactory { get; set; } = default!;

        /// <summary>
        /// Value is what is stored as the note's Type, Label is the option text, and IsDefault
        /// marks the preselected option.
        /// </summary>
        public record NoteTypeOption(string Value, string Label, bool IsDefault);
    }
}
