/*
 * Builds the application's whole look in code. A light palette of colors and matching brushes,
 * layout sizes and fonts go into the application resources, and then the Fluent theme and a set of
 * class-based styles go into the application styles. PopulateTheme does all of this in one pass,
 * and the order inside it matters: each color must be in the dictionary before a brush reads it
 * back, and styles read brushes from that same dictionary, so every style naming a key shares one
 * brush instance. Buttons are styled by class (cmd, nav, fave and others). Their hover, press and
 * disabled looks are aimed at the ContentPresenter or Border inside the control template through
 * the small selector helpers at the end, and a catch-all style covers buttons carrying none of
 * those classes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using System;

namespace LauncherAvalonia;

public partial class App : Application
{
	/// <summary>
	/// Takes the service provider because the FluentTheme constructor needs it. Every key is added
	/// with Add and every style is appended, so calling this a second time on the same App would
	/// repeat all of them.
	/// </summary>
	private static void PopulateTheme(IServiceProvider serviceProvider, App app)
	{
		// All palette, size and font entries land in this one application-level dictionary, which
		// the local helpers Res and ColorBrush read back from.
		var resources = app.Resources;

		// Pinned to the light variant so the Fluent theme resolves its light resources to go with
		// this light-only palette, whatever the system setting.
		app.RequestedThemeVariant = ThemeVariant.Light;

		// palette
		resources.Add("C.WinBg", Color.FromUInt32(4293981177U));
		// Each color is a packed 32-bit ARGB value for Color.FromUInt32. The C. keys hold raw
		// Color values and the B. keys below wrap them, so changing one here changes every brush
		// and style built from it.
		resources.Add("C.Titlebar", Color.FromUInt32(4292732401U));
		resources.Add("C.TabstripBg", Color.FromUInt32(4294310141U));
		resources.Add("C.ChromeLine", Color.FromUInt32(4291679716U));
		resources.Add("C.Surface", Color.FromUInt32(4294967295U));
		resources.Add("C.Surface2", Color.FromUInt32(4294704382U));
		resources.Add("C.Surface3", Color.FromUInt32(4294244091U));
		resources.Add("C.SurfaceHover", Color.FromUInt32(4294112763U));
		resources.Add("C.SurfaceActive", Color.FromUInt32(4293521147U));
		resources.Add("C.Border", Color.FromUInt32(4293323248U));
		resources.Add("C.BorderSoft", Color.FromUInt32(4293783798U));
		resources.Add("C.BorderStrong", Color.FromUInt32(4292139491U));
		resources.Add("C.Text", Color.FromUInt32(4280032801U));
		resources.Add("C.Text2", Color.FromUInt32(4284113264U));
		resources.Add("C.Text3", Color.FromUInt32(4287863464U));
		resources.Add("C.Accent", Color.FromUInt32(4279200957U));
		resources.Add("C.AccentHover", Color.FromUInt32(4279400398U));
		resources.Add("C.AccentPress", Color.FromUInt32(4278999972U));
		resources.Add("C.AccentSoft", Color.FromUInt32(4293587964U));
		resources.Add("C.AccentSoft2", Color.FromUInt32(4292800765U));
		resources.Add("C.AccentLine", Color.FromUInt32(4290305270U));
		resources.Add("C.SelBg", Color.FromUInt32(4292406525U));
		resources.Add("C.SelBorder", Color.FromUInt32(4288663028U));
		resources.Add("C.Warn", Color.FromUInt32(4291053838U));
		resources.Add("C.Good", Color.FromUInt32(4279208527U));
		resources.Add("C.FolderIcon", Color.FromUInt32(4293112641U));
		resources.Add("C.FileIcon", Color.FromUInt32(4283273164U));

		// Reads the color back from the dictionary at call time, so its key must already have been
		// added above. The cast expects a boxed Color, and a key holding another type would throw
		// InvalidCastException.
		object ColorBrush(string colorKey) => new ImmutableSolidColorBrush((Color)resources[colorKey]!);

		// palette brushes
		resources.Add("B.WinBg", ColorBrush("C.WinBg"));
		// One immutable brush per palette color, with the same suffix and a B. prefix; immutable
		// brushes can be shared by any number of controls and styles.
		resources.Add("B.Titlebar", ColorBrush("C.Titlebar"));
		resources.Add("B.TabstripBg", ColorBrush("C.TabstripBg"));
		resources.Add("B.ChromeLine", ColorBrush("C.ChromeLine"));
		resources.Add("B.Surface", ColorBrush("C.Surface"));
		resources.Add("B.Surface2", ColorBrush("C.Surface2"));
		resources.Add("B.Surface3", ColorBrush("C.Surface3"));
		resources.Add("B.SurfaceHover", ColorBrush("C.SurfaceHover"));
		resources.Add("B.SurfaceActive", ColorBrush("C.SurfaceActive"));
		resources.Add("B.Border", ColorBrush("C.Border"));
		resources.Add("B.BorderSoft", ColorBrush("C.BorderSoft"));
		resources.Add("B.BorderStrong", ColorBrush("C.BorderStrong"));
		resources.Add("B.Text", ColorBrush("C.Text"));
		resources.Add("B.Text2", ColorBrush("C.Text2"));
		resources.Add("B.Text3", ColorBrush("C.Text3"));
		resources.Add("B.Accent", ColorBrush("C.Accent"));
		resources.Add("B.AccentHover", ColorBrush("C.AccentHover"));
		resources.Add("B.AccentPress", ColorBrush("C.AccentPress"));
		resources.Add("B.AccentSoft", ColorBrush("C.AccentSoft"));
		resources.Add("B.AccentSoft2", ColorBrush("C.AccentSoft2"));
		resources.Add("B.AccentLine", ColorBrush("C.AccentLine"));
		resources.Add("B.SelBg", ColorBrush("C.SelBg"));
		resources.Add("B.SelBorder", ColorBrush("C.SelBorder"));
		resources.Add("B.Warn", ColorBrush("C.Warn"));
		resources.Add("B.Good", ColorBrush("C.Good"));
		resources.Add("B.FolderIcon", ColorBrush("C.FolderIcon"));
		resources.Add("B.FileIcon", ColorBrush("C.FileIcon"));

		// list and tree item overrides of the Fluent defaults
		resources.Add("ListBoxItemBackgroundPointerOver", ColorBrush("C.SurfaceHover"));
		// These keys carry the Fluent theme's own resource names for list and tree item states, so
		// template lookups by those names find palette brushes instead. Each call creates a new
		// brush rather than reusing the matching B. entry, and the selected foregrounds stay at
		// C.Text, so text keeps its normal color on the selection background.
		resources.Add("ListBoxItemBackgroundPressed", ColorBrush("C.SurfaceActive"));
		resources.Add("ListBoxItemBackgroundSelected", ColorBrush("C.SelBg"));
		resources.Add("ListBoxItemBackgroundSelectedPointerOver", ColorBrush("C.SelBg"));
		resources.Add("ListBoxItemBackgroundSelectedPressed", ColorBrush("C.SelBg"));
		resources.Add("ListBoxItemForegroundPointerOver", ColorBrush("C.Text"));
		resources.Add("ListBoxItemForegroundSelected", ColorBrush("C.Text"));
		resources.Add("ListBoxItemForegroundSelectedPointerOver", ColorBrush("C.Text"));
		resources.Add("ListBoxItemForegroundSelectedPressed", ColorBrush("C.Text"));
		resources.Add("TreeViewItemBackgroundPointerOver", ColorBrush("C.SurfaceHover"));
		resources.Add("TreeViewItemBackgroundSelected", ColorBrush("C.SelBg"));
		resources.Add("TreeViewItemBackgroundSelectedPointerOver", ColorBrush("C.SelBg"));
		resources.Add("TreeViewItemForegroundSelected", ColorBrush("C.Text"));

		// sizes
		resources.Add("S.TitlebarH", 38d);
		// Sizes are written as doubles (the d suffix) to suit the double-typed width, height and
		// similar layout properties.
		resources.Add("S.TabstripH", 40d);
		resources.Add("S.CmdbarH", 50d);
		resources.Add("S.AddrrowH", 48d);
		resources.Add("S.TreeW", 244d);
		resources.Add("S.FavesH", 40d);
		resources.Add("S.StatusbarH", 30d);
		resources.Add("S.RowH", 36d);
		resources.Add("S.TreeH", 34d);

		// fonts
		resources.Add("F.App", new FontFamily("avares://LightExplorer/Assets/Fonts#Inter Variable"));
		// An avares URI resolves fonts from embedded assets, and the text after # selects the
		// family by name within that folder.
		resources.Add("F.Icons", new FontFamily("avares://LightExplorer/Assets/Fonts#Inter Variable"));

		// Returns the stored object itself, so styles naming the same key share one brush; the
		// null-forgiving operator only quiets the compiler.
		object Res(string key) => resources[key]!;

		var styles = app.Styles;
		// Fluent is added before any custom style, and Avalonia lets later styles win where
		// setters conflict, so each style appended below overrides the theme's value for the same
		// property.
		styles.Add(new FluentTheme(serviceProvider));

		// window control buttons
		AddStyle(styles, ButtonClass("wctl"),
			(Layoutable.WidthProperty, 46d),
			(Layoutable.HeightProperty, 38d),
			(InputElement.FocusableProperty, false),
			(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFU)),
			(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
			(TemplatedControl.ForegroundProperty, Res("B.Text2")),
			(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Hover color goes on the ContentPresenter inside the button template, not on
		// Button.Background, because the Fluent button's own pointer-over style sets the
		// presenter's background directly and would hide a change made to the button.
		AddStyle(styles, Presenter(ButtonClass("wctl").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x14000000U)));
		// Chaining .close after .wctl matches only buttons with both classes. Because it is added
		// after the plain wctl hover style, its background wins for the close button.
		AddStyle(styles, Presenter(ButtonClass("wctl").Class("close").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE81123U)),
			(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFU)));

		// command bar
		AddStyle(styles, ButtonClass("cmd"),
			(Layoutable.HeightProperty, 34d),
			(TemplatedControl.PaddingProperty, new Thickness(11, 0, 11, 0)),
			(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFU)),
			(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
			(TemplatedControl.ForegroundProperty, Res("B.Text")),
			(TemplatedControl.FontSizeProperty, 13.5d),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Hover and press states go to the template presenter for the same reason as the window
		// buttons.
		AddStyle(styles, Presenter(ButtonClass("cmd").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceHover")));
		AddStyle(styles, Presenter(ButtonClass("cmd").Class(":pressed")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceActive")));
		// The on class keeps the selection background whatever the pointer is doing. It is added
		// after the hover and press styles, so it wins when both match.
		AddStyle(styles, Presenter(ButtonClass("cmd").Class("on")),
			(ContentPresenter.BackgroundProperty, Res("B.SelBg")));
		// Disabled fades the whole button through Opacity on the Button itself.
		AddStyle(styles, ButtonClass("cmd").Class(":disabled"),
			(Visual.OpacityProperty, 0.3d));
		// Gives the presenter the same literal background the cmd style starts with, so a disabled
		// button shows no hover or press fill under the fade.
		AddStyle(styles, Presenter(ButtonClass("cmd").Class(":disabled")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFU)));

		// "New" accent button
		AddStyle(styles, ButtonClass("new"),
			(Layoutable.HeightProperty, 34d),
			(TemplatedControl.PaddingProperty, new Thickness(12, 0, 14, 0)),
			(TemplatedControl.BackgroundProperty, Res("B.AccentSoft")),
			(TemplatedControl.BorderBrushProperty, Res("B.AccentLine")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
			(TemplatedControl.ForegroundProperty, Res("B.AccentPress")),
			(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
			(TemplatedControl.FontSizeProperty, 13.5d),
			(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Hover swaps to the second soft accent; the border and text from the base new style stay
		// as they are.
		AddStyle(styles, Presenter(ButtonClass("new").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.AccentSoft2")));

		// navigation buttons
		AddStyle(styles, ButtonClass("nav"),
			(Layoutable.WidthProperty, 32d),
			(Layoutable.HeightProperty, 32d),
			(TemplatedControl.PaddingProperty, new Thickness(0)),
			(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFU)),
			(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
			(TemplatedControl.ForegroundProperty, Res("B.Text2")),
			(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Hover fill for nav, drawn on the template presenter.
		AddStyle(styles, Presenter(ButtonClass("nav").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceHover")));
		// Nav buttons fade a little more than cmd buttons when disabled (0.26 against 0.3).
		AddStyle(styles, ButtonClass("nav").Class(":disabled"),
			(Visual.OpacityProperty, 0.26d));
		// As with cmd, this resets the presenter fill while disabled so no hover color shows
		// through.
		AddStyle(styles, Presenter(ButtonClass("nav").Class(":disabled")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFU)));

		// add-tab button
		AddStyle(styles, ButtonClass("tabadd"),
			(Layoutable.WidthProperty, 28d),
			(Layoutable.HeightProperty, 28d),
			(TemplatedControl.PaddingProperty, new Thickness(0)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
			(TemplatedControl.BackgroundProperty, Res("B.Surface")),
			(TemplatedControl.BorderBrushProperty, Res("B.BorderStrong")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
			(TemplatedControl.ForegroundProperty, Res("B.Text2")),
			(InputElement.FocusableProperty, false),
			(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// CornerRadius 14 on a 28 by 28 button makes it a circle. On hover, both fill and outline
		// switch to the accent pair on the presenter, which draws the border in the template.
		AddStyle(styles, Presenter(ButtonClass("tabadd").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.AccentSoft")),
			(ContentPresenter.BorderBrushProperty, Res("B.AccentLine")));

		// file-type category chips
		AddStyle(styles, ButtonClass("scat"),
			(Layoutable.HeightProperty, 27d),
			(TemplatedControl.PaddingProperty, new Thickness(11, 0, 11, 0)),
			(TemplatedControl.BackgroundProperty, Res("B.Surface3")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
			(TemplatedControl.ForegroundProperty, Res("B.Text2")),
			(TemplatedControl.FontSizeProperty, 12.5d),
			(InputElement.FocusableProperty, false),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Hover fill for a chip that is not active.
		AddStyle(styles, Presenter(ButtonClass("scat").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceHover")));
		// Foreground is set as TextElement.Foreground on the presenter, the inherited property its
		// text reads, so the label changes along with the fill. This style comes after
		// pointerover, so an active chip keeps its accent fill under the pointer.
		AddStyle(styles, Presenter(ButtonClass("scat").Class("on")),
			(ContentPresenter.BackgroundProperty, Res("B.Accent")),
			(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFU)));

		// address bar segments
		AddStyle(styles, ButtonClass("crumb"),
			(Layoutable.HeightProperty, 26d),
			(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
			(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFU)),
			(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
			(TemplatedControl.ForegroundProperty, Res("B.Text")),
			(TemplatedControl.FontSizeProperty, 14.5d),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Address segments get only a literal hover fill on the presenter; their resting
		// background is the literal set in the base crumb style.
		AddStyle(styles, Presenter(ButtonClass("crumb").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x0D000000U)));

		// favorites pill chips
		AddStyle(styles, ButtonClass("fave"),
			(Layoutable.HeightProperty, 28d),
			(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
			(TemplatedControl.BackgroundProperty, Res("B.Surface")),
			(TemplatedControl.BorderBrushProperty, Res("B.Border")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(20)),
			(TemplatedControl.ForegroundProperty, Res("B.Text2")),
			(TemplatedControl.FontSizeProperty, 12.5d),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Unlike the other hover styles, this one sets Background, BorderBrush and Foreground on
		// the Button itself rather than on the template presenter.
		AddStyle(styles, ButtonClass("fave").Class(":pointerover"),
			(TemplatedControl.BackgroundProperty, Res("B.AccentSoft")),
			(TemplatedControl.BorderBrushProperty, Res("B.AccentLine")),
			(TemplatedControl.ForegroundProperty, Res("B.AccentPress")));

		// Selectors.Or gives one style to buttons with any of these classes. It keeps them out of
		// keyboard focus, repeating what wctl already sets and adding it for nav, cmd, fave and
		// crumb.
		AddStyle(styles, Selectors.Or(ButtonClass("nav"), ButtonClass("cmd"), ButtonClass("fave"), ButtonClass("crumb"), ButtonClass("wctl")),
			(InputElement.FocusableProperty, false));

		// A null previous selector starts a fresh chain, and OfType matches the exact TabItem
		// type.
		AddStyle(styles, Selectors.OfType<TabItem>(null),
			(TemplatedControl.FontSizeProperty, 14d),
			(Layoutable.MinHeightProperty, 36d),
			(TemplatedControl.PaddingProperty, new Thickness(14, 6, 14, 6)));

		// outline button (dialog actions)
		AddStyle(styles, ButtonClass("outline"),
			(Layoutable.HeightProperty, 30d),
			(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
			(TemplatedControl.BackgroundProperty, Res("B.Surface")),
			(TemplatedControl.BorderBrushProperty, Res("B.BorderStrong")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
			(TemplatedControl.ForegroundProperty, Res("B.Text")),
			(TemplatedControl.FontSizeProperty, 13d),
			(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
		// Hover keeps the surface-style fill but turns the outline to the accent.
		AddStyle(styles, Presenter(ButtonClass("outline").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceHover")),
			(ContentPresenter.BorderBrushProperty, Res("B.Accent")));
		// Pressed uses the active fill with the darker accent outline.
		AddStyle(styles, Presenter(ButtonClass("outline").Class(":pressed")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceActive")),
			(ContentPresenter.BorderBrushProperty, Res("B.AccentPress")));
		// Focus styles come after hover and press, so a focused outline button keeps its accent
		// text, fill and border even under the pointer or while pressed.
		AddStyle(styles, ButtonClass("outline").Class(":focus"),
			(TemplatedControl.ForegroundProperty, Res("B.AccentPress")),
			(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
		// The presenter draws both the fill and the outline, so the focus look has to be set here
		// as well as on the button's text.
		AddStyle(styles, Presenter(ButtonClass("outline").Class(":focus")),
			(ContentPresenter.BackgroundProperty, Res("B.AccentSoft")),
			(ContentPresenter.BorderBrushProperty, Res("B.AccentLine")));

		// screenshot capture button
		AddStyle(styles, ButtonClass("shotbtn"),
			(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFU)));
		// The screenshot button only sets a foreground at rest, so hover and press supply the
		// presenter fill and repeat the light text on it.
		AddStyle(styles, Presenter(ButtonClass("shotbtn").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF3A3F47U)),
			(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFU)));
		// The pressed fill comes after the hover style, so it wins while the button is held.
		AddStyle(styles, Presenter(ButtonClass("shotbtn").Class(":pressed")),
			(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0078D7U)),
			(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFU)));

		// all other buttons
		AddStyle(styles, PlainButton(),
			(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
			(Layoutable.MinHeightProperty, 32d),
			(TemplatedControl.PaddingProperty, new Thickness(14, 5, 14, 5)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
			(TemplatedControl.BackgroundProperty, Res("B.Surface")),
			(TemplatedControl.BorderBrushProperty, Res("B.BorderStrong")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
			(TemplatedControl.ForegroundProperty, Res("B.Text")),
			(TemplatedControl.FontSizeProperty, 13d));
		// Hover for buttons with none of the named classes; PlainButton's exclusions keep it from
		// stacking on the styled buttons.
		AddStyle(styles, Presenter(PlainButton().Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceHover")),
			(ContentPresenter.BorderBrushProperty, Res("B.Accent")));
		// Pressed comes after hover, so the outline returns to BorderStrong while the button is
		// held.
		AddStyle(styles, Presenter(PlainButton().Class(":pressed")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceActive")),
			(ContentPresenter.BorderBrushProperty, Res("B.BorderStrong")));

		// text boxes
		AddStyle(styles, Selectors.OfType<TextBox>(null),
			(TextBox.SelectionBrushProperty, Res("B.SelBg")),
			(TextBox.SelectionForegroundBrushProperty, Res("B.Text")),
			(TextBox.CaretBrushProperty, Res("B.Text")));
		// Only text boxes without the bare class get the frame, so framed and bare boxes never
		// share these setters.
		AddStyle(styles, FramedTextBox(),
			(TemplatedControl.BorderBrushProperty, Res("B.BorderStrong")),
			(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
			(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
			(TemplatedControl.PaddingProperty, new Thickness(9, 5, 9, 5)),
			(Layoutable.MinHeightProperty, 32d));
		// PART_BorderElement draws the frame. Setting pointerover to the resting brush means
		// hovering shows no change over the Fluent default.
		AddStyle(styles, TextBoxBorder(FramedTextBox().Class(":pointerover")),
			(Border.BorderBrushProperty, Res("B.BorderStrong")));
		// Focus turns the frame to the accent and pins its thickness at 1, the same as at rest.
		AddStyle(styles, TextBoxBorder(FramedTextBox().Class(":focus")),
			(Border.BorderBrushProperty, Res("B.Accent")),
			(Border.BorderThicknessProperty, new Thickness(1)));
		// Bare boxes get zero border thickness on the template border at rest.
		AddStyle(styles, TextBoxBorder(Selectors.OfType<TextBox>(null).Class("bare")),
			(Border.BorderThicknessProperty, new Thickness(0)));
		// Repeated for :focus and :pointerover so those state styles, which match the same border
		// element, also resolve to zero.
		AddStyle(styles, TextBoxBorder(Selectors.OfType<TextBox>(null).Class("bare").Class(":focus")),
			(Border.BorderThicknessProperty, new Thickness(0)));
		AddStyle(styles, TextBoxBorder(Selectors.OfType<TextBox>(null).Class("bare").Class(":pointerover")),
			(Border.BorderThicknessProperty, new Thickness(0)));

		// list and tree item selection colors
		AddStyle(styles, Presenter(Selectors.OfType<ListBoxItem>(null).Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SurfaceHover")),
			(TextElement.ForegroundProperty, Res("B.Text")));
		// Selection uses SelBg with normal text color rather than a strong accent fill with light
		// text.
		AddStyle(styles, Presenter(Selectors.OfType<ListBoxItem>(null).Class(":selected")),
			(ContentPresenter.BackgroundProperty, Res("B.SelBg")),
			(TextElement.ForegroundProperty, Res("B.Text")));
		// Selected plus hover keeps the selection color instead of the hover fill, since this more
		// specific style is added later.
		AddStyle(styles, Presenter(Selectors.OfType<ListBoxItem>(null).Class(":selected").Class(":pointerover")),
			(ContentPresenter.BackgroundProperty, Res("B.SelBg")),
			(TextElement.ForegroundProperty, Res("B.Text")));
		// Selected plus focus also stays on SelBg, so keyboard focus does not change the selected
		// row's look.
		AddStyle(styles, Presenter(Selectors.OfType<ListBoxItem>(null).Class(":selected").Class(":focus")),
			(ContentPresenter.BackgroundProperty, Res("B.SelBg")),
			(TextElement.ForegroundProperty, Res("B.Text")));

		// Tree item hover and selection are drawn on the Border named PART_LayoutRoot inside the
		// TreeViewItem template, so these styles match that border by type and name.
		AddStyle(styles, Selectors.OfType<TreeViewItem>(null).Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"),
			(Border.BackgroundProperty, Res("B.SurfaceHover")));
		// Added after the hover style, so a selected row under the pointer keeps the selection
		// color.
		AddStyle(styles, Selectors.OfType<TreeViewItem>(null).Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"),
			(Border.BackgroundProperty, Res("B.SelBg")));
	}

	/// <summary>
	/// Wraps the property-value pairs into one Style for the selector, keeping the setters in
	/// argument order, and appends it. Its position in the list decides which of two matching
	/// styles wins.
	/// </summary>
	private static void AddStyle(Styles styles, Selector selector, params (AvaloniaProperty Property, object Value)[] setters)
	{
		var style = new Style { Selector = selector };
		foreach (var (property, value) in setters)
		{
			style.Setters.Add(new Setter(property, value));
		}
		// Appended at the end, so each new style outranks the earlier ones on shared properties.
		styles.Add(style);
	}

	/// <summary>
	/// Matches Button of exact type carrying the given class, as in Button.cmd.
	/// </summary>
	private static Selector ButtonClass(string className) => Selectors.OfType<Button>(null).Class(className);

	/// <summary>
	/// Descends into the owner's control template and matches the ContentPresenter there, so
	/// setters reach the element that draws the button's background.
	/// </summary>
	private static Selector Presenter(Selector owner) => owner.Template().OfType<ContentPresenter>();

	/// <summary>
	/// Matches a Button that carries none of the listed classes. For example, a Button with class
	/// cmd fails the Not(.cmd) test and is skipped, while one with only a class foo passes all ten
	/// tests. Any new button class with its own styles must be added to this array, or the
	/// catch-all padding, border and hover styles will also apply to it.
	/// </summary>
	private static Selector PlainButton()
	{
		var selector = Selectors.OfType<Button>(null);
		foreach (var className in new[] { "cmd", "nav", "new", "fave", "crumb", "wctl", "tabadd", "scat", "outline", "shotbtn" })
		{
			// Selectors.Class(null, ...) builds a standalone class test for Not to negate.
			// Reassigning selector on each pass makes the conditions pile up, so all of them must
			// hold together.
			selector = selector.Not(Selectors.Class(null, className));
		}
		return selector;
	}

	/// <summary>
	/// The framed set is every TextBox without the bare class.
	/// </summary>
	private static Selector FramedTextBox() => Selectors.OfType<TextBox>(null).Not(Selectors.Class(null, "bare"));

	/// <summary>
	/// Targets the Border named PART_BorderElement inside the text box template, which draws the
	/// visible frame.
	/// </summary>
	private static Selector TextBoxBorder(Selector owner) => owner.Template().OfType<Border>().Name("PART_BorderElement");
}
