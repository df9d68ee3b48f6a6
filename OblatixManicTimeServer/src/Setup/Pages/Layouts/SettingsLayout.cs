/*
 * Renders the shared frame for setup pages: a loading overlay, a title, the page's content and a
 * footer of navigation buttons chosen from the boolean parameters. IsLoading and
 * CancellationTokenSource are two-way bindable, and each raises its Changed callback only when the
 * value really changes. On initialization the component subscribes to the injected loading-context
 * stream, whose updates replace LoadingText and schedule a re-render. It also loads the English
 * translation used for button captions. The OnOk delegate is shared by the OK, Finish and Next
 * buttons and by the Enter-key handler, and without it none of those act.
 */
using System.Reactive.Linq;
using Oblatix.ManicTime.Backup;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.ManicTime.Server.Setup.Pages.Layouts;

public class SettingsLayout : ComponentBase, IDisposable
{
    /// <summary>
    /// Added with no value to every element this component renders, including the raw br markup, so
    /// all of them carry the same attribute.
    /// </summary>
    private const string ScopeAttribute = "b-3aos6213il";

    private CancellationTokenSource? _cancellationTokenSource;
    private IDisposable? _logSubscription;
    private bool _isLoading;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? AdditionalFooterButtons { get; set; }

    [Parameter]
    public CancellationTokenSource? CancellationTokenSource
    {
        get => _cancellationTokenSource;
        set
        {
            // Reference comparison stops the change callback from firing again when the parent
            // passes back the same source it just received.
            if (Equals(_cancellationTokenSource, value))
            {
                return;
            }

            _cancellationTokenSource = value;
            CancellationTokenSourceChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<CancellationTokenSource> CancellationTokenSourceChanged { get; set; }

    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public bool ShowOkCancelButtons { get; set; } = true;

    [Parameter]
    public bool ShowNextButton { get; set; } = true;

    [Parameter]
    public bool ShowFinishButton { get; set; }

    [Parameter]
    public bool HideBackButton { get; set; }

    [Parameter]
    public bool HideAllButtons { get; set; }

    [Parameter]
    public bool AllowOnEnter { get; set; } = true;

    [Parameter]
    public bool OffsetAdditionalButtons { get; set; }

    [Parameter]
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // Same guard as CancellationTokenSource: IsLoadingChanged fires only when the flag
            // actually flips.
            if (_isLoading == value)
            {
                return;
            }

            _isLoading = value;
            IsLoadingChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<bool> IsLoadingChanged { get; set; }

    [Parameter]
    public string BackUrl { get; set; }

    /// <summary>
    /// Run by the OK, Finish and Next buttons and by Enter; when null, those buttons are not
    /// rendered and Enter does nothing.
    /// </summary>
    [Parameter]
    public Func<Task> OnOk { get; set; }

    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    public TranslationService TranslationService { get; set; }

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public IObservable<LoadingContextChanged> LogObservable { get; set; }

    /// <summary>
    /// Stays null until the translation request in OnInitializedAsync completes, so Translate
    /// returns null until then.
    /// </summary>
    public Translation Translation;
    public string       LoadingText;

    protected override async Task OnInitializedAsync()
    {
        // The subscription is disposed with the component.
        _logSubscription = LogObservable.Subscribe(OnLoadingContextChanged);

        // The first render can happen while this await is pending, so button captions may be empty
        // until the translation arrives and the component renders again.
        Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Handles keyup events bubbling from anywhere inside the outer container. The code is
    /// lowercased before comparison, so "Enter" matches, and nothing runs while loading, when
    /// AllowOnEnter is false or when OnOk is unset.
    /// </summary>
    private async Task OnEnter(KeyboardEventArgs e)
    {
        if (e.Code?.ToLowerInvariant() == "enter" && AllowOnEnter && !IsLoading && OnOk != null)
        {
            await OnOk.Invoke();
        }
    }

    /// <summary>
    /// Called by the observable, possibly outside the renderer's synchronization context, so the
    /// re-render is dispatched through InvokeAsync. A null LoadingText removes the text paragraph
    /// on the next render.
    /// </summary>
    public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
    {
        LoadingText = loadingContextChanged.LoadingText;
        InvokeAsync(StateHasChanged);
    }

    public void Dispose() => _logSubscription?.Dispose();

    /// <summary>
    /// Returns null both before Translation has loaded and for keys missing from its mapper; a null
    /// caption renders as empty content.
    /// </summary>
    private string? Translate(string key)
    {
        return Translation?.Mapper.GetValueOrDefault(key);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position rather than per emitted element, so the diff
    /// can match elements across renders even when conditional branches are skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container content-container p-0");
        builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEnter));
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "loading-container");
        builder.AddAttribute(6, "id", "loadingContainer");
        builder.AddAttribute(7, ScopeAttribute);

        if (IsLoading)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "is-loading");
            builder.AddAttribute(10, ScopeAttribute);

            // The inner row appears only when there is loading text or a cancellable operation;
            // otherwise loading shows just the empty is-loading div.
            if (LoadingText != null || CancellationTokenSource != null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "d-flex justify-content-between load");
                builder.AddAttribute(13, ScopeAttribute);

                if (LoadingText != null)
                {
                    builder.OpenElement(14, "p");
                    builder.AddAttribute(15, "class", "loading-text mt-3 mb-0");
                    builder.AddAttribute(16, ScopeAttribute);
                    builder.AddContent(17, LoadingText);
                    builder.CloseElement();
                }

                if (CancellationTokenSource != null)
                {
                    builder.OpenElement(18, "button");
                    builder.AddAttribute(19, "class", "btn btn-reports mb-2");
                    // Clicking cancels the bound source directly; whatever observes its token
                    // decides how to stop.
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancellationTokenSource.Cancel));
                    // Without loading text the button gets its own top margin, taking the place of
                    // the missing paragraph.
                    builder.AddAttribute(21, "style", string.IsNullOrEmpty(LoadingText) ? "margin-top: 105px;" : "");
                    builder.AddAttribute(22, ScopeAttribute);
                    builder.AddContent(23, Translate("cancel"));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The title and content are opened inside the loading-container div, which stays open
        // until the closing calls at the end.
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "setup-title pb-1");
        builder.AddAttribute(26, ScopeAttribute);
        builder.OpenElement(27, "h1");
        builder.AddAttribute(28, ScopeAttribute);
        builder.AddContent(29, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n        ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "info-box");
        builder.AddAttribute(33, ScopeAttribute);

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "mx-4 my-3");
        builder.AddAttribute(36, ScopeAttribute);
        builder.AddContent(37, ChildContent);
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n            <br " + ScopeAttribute + ">\r\n            ");

        builder.OpenElement(39, "div");
        // With OffsetAdditionalButtons the extra buttons sit at the left edge and the navigation
        // buttons at the right; otherwise both groups are pushed to the right.
        builder.AddAttribute(40, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex justify-content-end");
        builder.AddAttribute(41, ScopeAttribute);

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "ms-4");
        // When all navigation buttons are hidden, the div holding the extra buttons takes the full
        // row width.
        builder.AddAttribute(44, "style", HideAllButtons ? "width: 100%;" : "");
        builder.AddAttribute(45, ScopeAttribute);
        builder.AddContent(46, AdditionalFooterButtons);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n                ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "me-4 mb-3 d-flex");
        builder.AddAttribute(50, ScopeAttribute);

        if (!HideAllButtons)
        {
            // If ShowOkCancelButtons is true but OnOk is null, control falls to the Next/Finish
            // branch, where those buttons also need OnOk, so only Back can appear.
            if (ShowOkCancelButtons && OnOk != null)
            {
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", "btn btn-reports order-1");
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                builder.AddAttribute(54, ScopeAttribute);
                builder.AddContent(55, Translate("ok"));
                builder.CloseElement();

                // The Cancel link back to BackUrl appears only once the setup database provider is
                // initialized; before that the OK button stands alone.
                if (SetupDatabaseServiceProvider.IsInitialized)
                {
                    builder.OpenElement(56, "a");
                    builder.AddAttribute(57, "class", "btn btn-reports mx-2 order-2");
                    builder.AddAttribute(58, "href", NavigationManager.BaseUri + BackUrl);
                    builder.AddAttribute(59, ScopeAttribute);
                    builder.AddContent(60, Translate("cancel"));
                    builder.CloseElement();
                }
            }
            else
            {
                // Finish takes precedence over Next when both flags are set, so at most one
                // forward button is shown.
                if (ShowFinishButton && OnOk != null)
                {
                    builder.OpenElement(61, "button");
                    builder.AddAttribute(62, "class", "btn btn-reports order-4");
                    builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                    builder.AddAttribute(64, ScopeAttribute);
                    builder.AddContent(65, Translate("finish"));
                    builder.CloseElement();
                }
                else if (ShowNextButton && OnOk != null)
                {
                    builder.OpenElement(66, "button");
                    builder.AddAttribute(67, "class", "btn btn-reports order-4");
                    builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                    builder.AddAttribute(69, ScopeAttribute);
                    builder.AddContent(70, Translate("next"));
                    builder.CloseElement();
                }

                if (!HideBackButton)
                {
                    builder.OpenElement(71, "a");
                    // A forward button can be shown when OnOk is set and Next or Finish is
                    // enabled; in that case the link gets mx-2, otherwise only ms-2. The order-3
                    // class places Back before the order-4 forward button visually, even though it
                    // is emitted after it.
                    builder.AddAttribute(72, "class", (ShowNextButton || ShowFinishButton) && OnOk != null ? "btn btn-reports mx-2 order-3" : "btn btn-reports ms-2 order-3");
                    builder.AddAttribute(73, "href", NavigationManager.BaseUri + BackUrl);
                    builder.AddAttribute(74, ScopeAttribute);
                    builder.AddContent(75, Translate("back"));
                    builder.CloseElement();
                }
            }
        }

        // These five calls close, innermost first, the navigation-button div, the footer row, the
        // info box, the loading container and the outer container.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
