/*
 * Declares the values a parent Blazor component passes in: a title, open state, level, toggle
 * callback and nested content.
 */
using Microsoft.AspNetCore.Components;

namespace ZenreRen.Components;

public partial class AccordionItem : ComponentBase
{
	[Parameter]
	public string Title { get; set; }

	[Parameter]
	public bool IsOpen { get; set; }

	[Parameter]
	public int Level { get; set; }

	/// <summary>
	/// If the parent sets no handler, this stays the default EventCallback, and invoking it does
	/// nothing.
	/// </summary>
	[Parameter]
	public EventCallback OnToggle { get; set; }

	[Parameter]
	public RenderFragment ChildContent { get; set; }
}
