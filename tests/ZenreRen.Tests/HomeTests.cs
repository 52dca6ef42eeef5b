/*
 * Renders the Home page with bUnit and drives its accordion by clicking headers found by their
 * title text. A section counts as open only when its item contains an .accordion-body, so a closed
 * section must render no body at all. Toggle uses Single, so a title matching no header or several
 * fails the test. Section returns the first item whose header contains the title.
 */
using AngleSharp.Dom;
using Bunit;
using ZenreRen.Components.Pages;

namespace ZenreRen.Tests;

public class HomeTests : BunitContext
{
    private static void Toggle(IRenderedComponent<Home> page, string title) =>
        page.FindAll("button.accordion-header").Single(b => b.TextContent.Contains(title)).Click();

    private static IElement? Section(IRenderedComponent<Home> page, string title) =>
        page.FindAll(".accordion-item").FirstOrDefault(i => i.QuerySelector(".accordion-header")!.TextContent.Contains(title));

    private static bool IsOpen(IRenderedComponent<Home> page, string title) =>
        Section(page, title)?.QuerySelector(".accordion-body") is not null;

    [Fact]
    public void One_main_section_is_open_at_a_time_and_sub_sections_toggle_on_their_own()
    {
        var page = Render<Home>();
        Assert.False(IsOpen(page, "Tổng quan"));

        Toggle(page, "Tổng quan");
        Assert.Contains("Bộ mã hóa kéo dây BCG08-C1QM0371", Section(page, "Tổng quan")!.TextContent);

        Toggle(page, "Thông số kỹ thuật");
        // Opening a second main section closes the first: only one main section is open.
        Assert.False(IsOpen(page, "Tổng quan"));
        Assert.True(IsOpen(page, "Thông số kỹ thuật"));
        // The sub-section is rendered once its parent opens and is marked as level 1.
        Assert.Contains("accordion-level-1", Section(page, "Hiệu năng")!.ClassName);

        Toggle(page, "Hiệu năng");
        Assert.True(IsOpen(page, "Hiệu năng"));
        // Opening one sub-section leaves its sibling closed, and a second click closes it again.
        Assert.False(IsOpen(page, "Giao tiếp"));
        Toggle(page, "Hiệu năng");
        Assert.False(IsOpen(page, "Hiệu năng"));

        // Clicking the open main section closes it, leaving none open.
        Toggle(page, "Thông số kỹ thuật");
        Assert.False(IsOpen(page, "Thông số kỹ thuật"));
    }
}
