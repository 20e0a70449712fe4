/*
 * A common base that gives view models ReactiveUI property-change notification.
 */
namespace DortaTor.DiagramViewer.ViewModels;

public class ViewModelBase : ReactiveUI.ReactiveObject
{
}
