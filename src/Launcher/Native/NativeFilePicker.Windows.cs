/*
 * Opens a native Windows picker by creating a file-open dialog through COM and calling its methods
 * through raw vtable function pointers instead of interop interfaces. RunWindowsFileOpenDialog
 * asks TryCreateAndConfigureWindowsDialog for a configured dialog, shows it modally, reads the
 * chosen shell item and turns it into a path with ShellItemPath. With probeOnly, the configure
 * step instead reads back the options, the file type index and the folder the dialog holds. Each
 * COM pointer obtained here is dropped through ComRelease once its use ends.
 */
using System;
using System.Runtime.InteropServices;

namespace Peldelix.Launcher.Native;

/// <summary>
/// The Windows picker: IFileOpenDialog driven through its COM vtable on the caller's STA thread.
/// </summary>
public static partial class NativeFilePicker
{
    // IFileOpenDialog vtable slots (IUnknown, IModalWindow, IFileDialog, IFileOpenDialog order).
    private const int SlotRelease = 2;
    private const int SlotShow = 3;
    private const int SlotSetFileTypes = 4;
    private const int SlotSetFileTypeIndex = 5;
    private const int SlotGetFileTypeIndex = 6;
    private const int SlotSetOptions = 9;
    private const int SlotGetOptions = 10;
    private const int SlotSetFolder = 12;
    private const int SlotGetFolder = 13;
    private const int SlotSetTitle = 17;
    private const int SlotGetResult = 20;

    // IShellItem::GetDisplayName.
    private const int SlotShellItemGetDisplayName = 5;

    /// <summary>
    /// Dereferences the object's first pointer, its vtable, and takes the entry at index; for
    /// example, index 3 gives the fourth function, Show.
    /// </summary>
    private static unsafe void* Slot(nint instance, int index) => (*(void***)instance)[index];

    private static unsafe void ComRelease(nint instance)
    {
        // A zero pointer is skipped, so callers may pass results that were never filled.
        if (instance != 0)
            ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(instance, SlotRelease))(instance);
    }

    /// <summary>
    /// Creates the dialog and sets its options, title, file types and starting folder. With
    /// <paramref name="probeOnly"/> the configuration is read back for the diagnostic; the caller
    /// releases <paramref name="dialog"/> either way.
    /// </summary>
    private static unsafe bool TryCreateAndConfigureWindowsDialog(
        string title,
        NativeFileFilter[] filters,
        string initialDir,
        bool directoryMode,
        bool probeOnly,
        out nint dialog,
        out uint options,
        out uint fileTypeIndex,
        out string folder)
    {
        // The outs are set first so every early false return hands back defaults.
        dialog = 0;
        options = 0;
        fileTypeIndex = 0;
        folder = string.Empty;
        if (!OperatingSystem.IsWindows())
            return false;

        Guid clsid = ClsidFileOpenDialog;
        Guid iid = IidIFileOpenDialog;
        void* created = null;
        // A negative HRESULT means failure; the null check covers a success that returned nothing.
        if (CoCreateInstance(&clsid, 0, ClsctxInprocServer, &iid, &created) < 0 || created == null)
            return false;
        nint pfd = (nint)created;

        uint current = 0;
        if (((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(pfd, SlotGetOptions))(pfd, &current) < 0)
        {
            ComRelease(pfd);
            return false;
        }
        // The dialog's current flags are kept and ours are ORed in; folder mode swaps
        // file-must-exist for pick-folders.
        uint wanted = current | FosNoChangeDir | FosForceFilesystem | FosPathMustExist
            | (directoryMode ? FosPickFolders : FosFileMustExist);
        if (((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(pfd, SlotSetOptions))(pfd, wanted) < 0)
        {
            ComRelease(pfd);
            return false;
        }

        // An empty title leaves the dialog's own, and a failed SetTitle is ignored.
        if (!string.IsNullOrEmpty(title))
        {
            fixed (char* text = title)
                ((delegate* unmanaged[Stdcall]<nint, char*, int>)Slot(pfd, SlotSetTitle))(pfd, text);
        }

        // File types only apply to file picking, so folder mode skips them.
        if (!directoryMode && filters.Length != 0)
        {
            var specs = new ComDlgFilterSpec[filters.Length];
            try
            {
                for (int index = 0; index < filters.Length; index++)
                {
                    specs[index].PszName = Marshal.StringToCoTaskMemUni(filters[index].Label);
                    specs[index].PszSpec = Marshal.StringToCoTaskMemUni(filters[index].Spec);
                }
                fixed (ComDlgFilterSpec* table = specs)
                {
                    if (((delegate* unmanaged[Stdcall]<nint, uint, ComDlgFilterSpec*, int>)Slot(pfd, SlotSetFileTypes))(pfd, (uint)specs.Length, table) < 0)
                    {
                        // On false the caller gets no dialog, so it is released here.
                        ComRelease(pfd);
                        return false;
                    }
                }
                // File type indexes count from 1.
                ((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(pfd, SlotSetFileTypeIndex))(pfd, 1);
            }
            finally
            {
                // The finally frees the strings whether SetFileTypes failed or an allocation threw
                // partway; entries never allocated stay zero and are skipped.
                foreach (ComDlgFilterSpec spec in specs)
                {
                    if (spec.PszName != 0) Marshal.FreeCoTaskMem(spec.PszName);
                    if (spec.PszSpec != 0) Marshal.FreeCoTaskMem(spec.PszSpec);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(initialDir))
        {
            // A folder that cannot be parsed leaves the dialog on its own choice.
            Guid itemIid = IidIShellItem;
            void* item = null;
            if (SHCreateItemFromParsingName(NormalizeWindowsParsingPath(initialDir), 0, &itemIid, &item) >= 0 && item != null)
            {
                ((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(pfd, SlotSetFolder))(pfd, (nint)item);
                // The shell item was created here, so this method drops its reference right after
                // SetFolder.
                ComRelease((nint)item);
            }
        }

        // The probe's reads ignore failures, leaving zero or an empty folder for the diagnostic.
        if (probeOnly)
        {
            uint configured = 0;
            ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(pfd, SlotGetOptions))(pfd, &configured);
            options = configured;
            uint typeIndex = 0;
            ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(pfd, SlotGetFileTypeIndex))(pfd, &typeIndex);
            fileTypeIndex = typeIndex;
            nint folderItem = 0;
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(pfd, SlotGetFolder))(pfd, &folderItem) >= 0 && folderItem != 0)
            {
                folder = ShellItemPath(folderItem) ?? string.Empty;
                ComRelease(folderItem);
            }
        }
        else
        {
            // Without a probe, the requested flags are reported unread.
            options = wanted;
        }

        // From here the caller owns the dialog and must release it.
        dialog = pfd;
        return true;
    }

    /// <summary>Shows the dialog modally on this STA thread and reads the chosen path.</summary>
    private static unsafe WindowsDialogOutcome RunWindowsFileOpenDialog(
        string title,
        NativeFileFilter[] filters,
        string initialDir,
        bool directoryMode,
        out string? selected)
    {
        selected = null;
        if (!TryCreateAndConfigureWindowsDialog(title, filters, initialDir, directoryMode, probeOnly: false,
                out nint pfd, out _, out _, out _))
        {
            return WindowsDialogOutcome.ComUnavailable;
        }

        try
        {
            int shown = ((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(pfd, SlotShow))(pfd, 0);
            // The cancel code is tested before the general negative test, so a cancel is not
            // reported as ComUnavailable.
            if (shown == HResultCancelled)
                return WindowsDialogOutcome.Canceled;
            if (shown < 0)
                return WindowsDialogOutcome.ComUnavailable;

            nint result = 0;
            // A successful Show with no result item is treated as a cancel.
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(pfd, SlotGetResult))(pfd, &result) < 0 || result == 0)
                return WindowsDialogOutcome.Canceled;
            selected = ShellItemPath(result);
            ComRelease(result);
            // An item with no file system path gives null, which also counts as a cancel.
            return string.IsNullOrEmpty(selected) ? WindowsDialogOutcome.Canceled : WindowsDialogOutcome.Selected;
        }
        finally
        {
            // Runs on every return after creation, so the dialog is always released.
            ComRelease(pfd);
        }
    }

    /// <summary>A shell item's file system path, or null when it has none.</summary>
    private static unsafe string? ShellItemPath(nint item)
    {
        nint name = 0;
        // The name string is allocated by the shell and freed in the finally, even when conversion
        // throws.
        if (((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(item, SlotShellItemGetDisplayName))(item, SigdnFilesysPath, &name) < 0 || name == 0)
            return null;
        try
        {
            return Marshal.PtrToStringUni(name);
        }
        finally
        {
            CoTaskMemFree(name);
        }
    }
}
