using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using System;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// Requests the dashboard for one calendar date; open to ordinary users.
/// </summary>
[UiRequest(UiRequestAccess.User)]
public record GetPersonalDashboardRequest(DateOnly Date) : IRequest<GetPersonalDashboardResponse>;
