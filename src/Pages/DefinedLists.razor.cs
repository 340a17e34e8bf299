/*
 * Runs a Blazor page at /defined-lists for viewing, adding, editing and deleting defined-list
 * items one type at a time. The selected tab's key is passed to the repository as the type filter,
 * and each successful save or delete reloads that tab's items. Starting an edit clears any pending
 * delete and the reverse, and switching tabs clears both. Repository exceptions are caught and
 * their message kept for display, leaving the open form or confirmation in place.
 */
using TELTATRO.CRM.Infrastructure.DataAccess;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.CRM.UI.Components.Pages;

[Route("/defined-lists")]
public partial class DefinedLists : ComponentBase
{
    [Inject]
    private DefinedListRepository DefinedListRepo { get; set; } = null!;

    private record TabDef(string Key, string Label);

    /// <summary>
    /// Key is the type string sent to the repository and stamped on new items; Label is only
    /// display text.
    /// </summary>
    private readonly TabDef[] _tabs =
    [
        new("Industry",              "Industry"),
        new("CampaignType",          "Campaign Type"),
        new("NoteType",              "Note Type"),
        new("AccountStatusLabel",    "Account Status Labels"),
    ];

    private string _activeTab = "Industry";
    private List<DefinedListItem> _items = [];
    private DefinedListItem? _editItem;
    private DefinedListItem? _deleteItem;
    private string? _errorMessage;

    protected override async Task OnInitializedAsync()
    {
        await LoadItems();
    }

    private async Task SelectTab(string tab)
    {
        _activeTab  = tab;
        _editItem   = null;
        _deleteItem = null;
        await LoadItems();
    }

    private async Task LoadItems()
    {
        try
        {
            _items        = await DefinedListRepo.GetByTypeAsync(_activeTab);
            // Any earlier error is cleared only after a load succeeds.
            _errorMessage = null;
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    private void StartAdd()
    {
        _editItem   = new DefinedListItem { DefinedListType = _activeTab };
        _deleteItem = null;
    }

    private void StartEdit(DefinedListItem item)
    {
        // Edits a copy, so unsaved changes never alter the row shown in _items and cancelling just
        // drops the copy.
        _editItem = new DefinedListItem
        {
            Id                     = item.Id,
            DefinedListType        = item.DefinedListType,
            DefinedListValue       = item.DefinedListValue,
            DefinedListDescription = item.DefinedListDescription,
            ExternalSystemID       = item.ExternalSystemID,
            DefinedListDefault     = item.DefinedListDefault,
            DefinedListSort        = item.DefinedListSort,
            DateUpdated            = item.DateUpdated,
        };
        _deleteItem = null;
    }

    private void CancelEdit() => _editItem = null;

    private async Task SaveItem()
    {
        try
        {
            // On failure _editItem stays set, so the user's input survives for another try.
            await DefinedListRepo.SaveAsync(_editItem!);
            _editItem = null;
            await LoadItems();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    private void ConfirmDelete(DefinedListItem item)
    {
        _deleteItem = item;
        _editItem   = null;
    }

    private async Task DeleteConfirmed()
    {
        try
        {
            // Assumes a delete was confirmed first; on failure the confirmation stays open beside
            // the error.
            await DefinedListRepo.DeleteAsync(_deleteItem!.Id);
            _deleteItem = null;
            await LoadItems();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }
}
