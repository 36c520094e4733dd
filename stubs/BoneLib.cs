// Stand-in for BoneLib's BoneMenu: pages that keep the pages and buttons created on them. The host makes the root page
// once the game has loaded, and presses a button, which runs its action.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public sealed class Page(string name)
{
    public static Page Root { get; set; }

    public string Name => name;

    public List<Page> Pages { get; } = new();

    public List<FunctionElement> Elements { get; } = new();

    /// <summary>
    /// Colour ignored here, unlike BoneMenu, which draws it.
    /// </summary>
    public Page CreatePage(string name, Color color)
    {
        Page page = new(name);
        Pages.Add(page);
        return page;
    }

    public FunctionElement CreateFunction(string name, Color color, Action action)
    {
        FunctionElement element = new(name, action);
        Elements.Add(element);
        return element;
    }
}

public sealed class FunctionElement(string name, Action action)
{
    public string ElementName { get; set; } = name;

    public void Press() => action();
}
