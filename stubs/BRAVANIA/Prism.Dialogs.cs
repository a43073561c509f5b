// Stand-in for Prism (not served by any package registry): holds only the members Plugin.Platform.Equipment calls.
namespace Prism.Dialogs;

public interface IDialogService;
