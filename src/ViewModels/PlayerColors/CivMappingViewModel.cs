/*
 * Wraps a CivColorMapping for editing: the constructor builds one player view model per entry,
 * ordered by player number, and ToModel copies each current player number and color index into a
 * new mapping.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Haruspis.Models;
using Microsoft.UI.Xaml.Media;

namespace Haruspis.ViewModels.PlayerColors;

public class CivMappingViewModel
{
    public string CivName { get; }
    public ObservableCollection<CivPlayerColorViewModel> Players { get; }

    public CivMappingViewModel(CivColorMapping mapping, Func<int, Brush> colorBrushResolver)
    {
        CivName = mapping.CivName;
        // Players listed as 3, 1, 2 become 1, 2, 3 here, and ToModel writes them back in that
        // sorted order.
        Players = new ObservableCollection<CivPlayerColorViewModel>(
            mapping.Players
                .OrderBy(p => p.PlayerNumber)
                .Select(p => new CivPlayerColorViewModel(p, colorBrushResolver)));
    }

    public CivColorMapping ToModel()
    {
        return new CivColorMapping
        {
            CivName = CivName,
            Players = Players.Select(p => new CivPlayerColor
            {
                PlayerNumber = p.PlayerNumber,
                ColorIndex = p.ColorIndex,
            }).ToList(),
        };
    }
}
