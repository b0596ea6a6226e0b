using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using ZalviRel.Desktop;

namespace ZalviRel.Tests.UI;

/// <summary>Screens rendered as the window renders them, with the program's registrations.</summary>
public static class Screens
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>A window's services: the program's own, or those of a program already built.</summary>
    public static BunitContext Window(IConfiguration configuration)
    {
        var window = new BunitContext();
        window.Services.AddDesktop(configuration);
        return window;
    }

    /// <summary>The (last) button that reads the text, once it is there.</summary>
    public static IElement Button<T>(IRenderedComponent<T> screen, string text) where T : IComponent
    {
        screen.WaitForAssertion(() => Assert.Contains(screen.FindAll("button"), button => button.TextContent.Trim() == text), Wait);
        return screen.FindAll("button").Last(button => button.TextContent.Trim() == text);
    }
}
