/*
 * Supports DataGrid pages that edit records in place. Saving first commits any open cell and row
 * edit, then walks the grid's typed rows, skipping the blank new-item row. It awaits a
 * caller-supplied save for each row that passes an optional filter. Deleting asks for confirmation
 * and passes the selected row's id to a caller-supplied delete. Both report success, or the
 * exception's message, in a message box instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GarveRia.WPF.Pages
{
    internal static class EditableGridHelper
    {
        public static IEnumerable<T> Rows<T>(DataGrid grid)
        {
            // A null or non-enumerable source yields nothing. Items of other types and the new-row
            // placeholder are skipped.
            if (grid.ItemsSource is IEnumerable source)
                foreach (var item in source)
                    if (item is T typed && !ReferenceEquals(item, CollectionView.NewItemPlaceholder))
                        yield return typed;
        }

        public static async Task SaveRowsAsync<T>(DataGrid grid, Func<T, Task> saveAsync, Func<T, bool>? isValid = null)
        {
            try
            {
                // The cell is committed before the row so a value still being typed reaches the
                // bound item before the row edit ends. Without this, the save would miss it.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // Saves run one at a time in grid order. If one throws, the remaining rows are
                // skipped, but rows already saved stay saved.
                foreach (var row in Rows<T>(grid).Where(x => isValid?.Invoke(x) ?? true))
                    await saveAsync(row);
                UI.ModernMessageBox.Show("Cambios guardados correctamente.");
            }
            catch (Exception ex)
            {
                UI.ModernMessageBox.Show(ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public static async Task DeleteSelectedAsync<T>(DataGrid grid, Func<T, int> getId, Func<int, Task> deleteAsync)
        {
            // A row with id 0 has not been stored yet, so the method returns without asking or
            // deleting.
            if (grid.SelectedItem is not T row || getId(row) == 0) return;
            if (UI.ModernMessageBox.Show("¿Desea eliminar o desactivar el registro seleccionado?", "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                await deleteAsync(getId(row));
                UI.ModernMessageBox.Show("Registro procesado correctamente.");
            }
            catch (Exception ex)
            {
                UI.ModernMessageBox.Show(ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);
    }
}
