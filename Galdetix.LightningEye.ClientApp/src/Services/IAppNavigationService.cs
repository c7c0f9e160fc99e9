/*
 * Navigates into a named region by view model type; Navigated reports the NavItem reached.
 */
using Galdetix.LightningEye.ClientApp.Enums;
using System;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface IAppNavigationService
{
    public event EventHandler<NavItem> Navigated;

    Task NavigateAbsoluteAsync<TViewModel>(string region);
}
