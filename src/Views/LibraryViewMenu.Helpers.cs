using Haruspis.Models;
using Haruspis.Views;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Serilog;
using System;
using System.Net.Http;

namespace Haruspis.Views;

/// <summary>
/// Data template selector that chooses between mod item template and section header template.
/// </summary>
public sealed class LibraryMenuTemplateSelector : DataTemplateSelector
{
    public DataTemplate? MenuTemplate { get; set; }
    public DataTemplate? SectionTemplate { get; set; }

    /// <summary>
    /// Anything that is not a ModMenuSectionHeader, including null, gets the menu template.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item)
    {
        return item is ModMenuSectionHeader ? SectionTemplate : MenuTemplate;
    }

    /// <summary>
    /// Container-aware overload defers to the item-only one so both paths pick the same template.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
    {
        return this.SelectTemplateCore(item);
    }
}

/// <summary>
/// Style selector that chooses between mod item style and section header style.
/// </summary>
public sealed class LibraryMenuItemStyleSelector : StyleSelector
{
    public Style? MenuItemStyle { get; set; }
    public Style? SectionStyle { get; set; }

    /// <summary>
    /// Mirrors the template selector's test, so a header always pairs its template with its style.
    /// </summary>
    protected override Style? SelectStyleCore(object item, DependencyObject container)
    {
        return item is ModMenuSectionHeader ? SectionStyle : MenuItemStyle;
    }
}

/// <summary>
/// Request data for adding a feed entry to a mod.
/// </summary>
public class AddFeedEntryRequest
{
    public ModEntry? Mod { get; set; }
    /// <summary>
    /// Date only, with no time or zone attached to the entry.
    /// </summary>
    public DateOnly OccurredOn { get; set; }
    /// <summary>
    /// Non-null defaults let callers read these without null checks when left unset.
    /// </summary>
    public string EntryTag { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? HeaderImageUrl { get; set; }
    public string? BodyMarkdown { get; set; }
}
