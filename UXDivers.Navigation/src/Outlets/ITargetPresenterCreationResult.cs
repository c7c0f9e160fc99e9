/*
 * Reports the outcome of creating a presenter: a success flag, the presenter, an initialization
 * task or an exception.
 */
using System;
using System.Threading.Tasks;
namespace UXDivers.Navigation.Outlets;
public interface ITargetPresenterCreationResult
{
    bool Succeeded { get; }
    ITargetPresenter? TargetPresenter { get; }
    Task<bool>? InitializeTask { get; }
    Exception? Exception { get; }
}
