/*
 * Requests pages from the app, hosted in memory by WebApplicationFactory, and checks that each
 * comes back inside the shared layout. The layout is recognised by its link to "sick" and by the
 * blazor.web.js script tag. The factory is a class fixture, so one host serves every test here,
 * while each test makes its own client.
 */
using Microsoft.AspNetCore.Mvc.Testing;

namespace ZenreRen.Tests;

public class AppTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public AppTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Theory]
    [InlineData("/", "<title>Home</title>")]
    [InlineData("/sick", "Sick Encoder Monitor")]
    [InlineData("/not-found", "Sorry, the content you are looking for does not exist.")]
    [InlineData("/Error", "An error occurred while processing your request.")]
    public async Task Serves_each_page_in_the_layout_with_the_blazor_script(string path, string text)
    {
        var html = await _factory.CreateClient().GetStringAsync(path);

        Assert.Contains(text, html);
        // The "sick" link belongs to the layout, not to the page, so finding it on every path
        // shows the page was wrapped.
        Assert.Contains("<a href=\"sick\"", html);
        Assert.Contains("_framework/blazor.web.js", html);
    }

    [Fact]
    public async Task Answers_an_unknown_path_with_404_and_the_not_found_page_in_the_layout()
    {
        // "/nope" matches no route, yet the response must still carry the not-found page and the
        // layout.
        var response = await _factory.CreateClient().GetAsync("/nope");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("Sorry, the content you are looking for does not exist.", html);
        Assert.Contains("<a href=\"sick\"", html);
    }

    [Fact]
    public async Task Serves_the_blazor_script()
    {
        // The script every page references must also be served, not just named in the markup.
        var response = await _factory.CreateClient().GetAsync("/_framework/blazor.web.js");

        Assert.True(response.IsSuccessStatusCode);
    }
}
