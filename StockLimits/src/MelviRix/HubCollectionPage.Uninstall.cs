using LazyBearTechnology;

namespace MelviRix
{
    internal sealed partial class HubCollectionPage
    {
        /// <summary>
        /// Asks in the game's own dialog window before unsubscribing. Its Uninstall button
        /// unsubscribes the way Install subscribes; Back leaves the item as it is.
        /// </summary>
        private void ConfirmUninstall(CollectionItem item)
        {
            var dialog = LazyUI.GetWindow<UIDialogWindow>();
            if (dialog == null)
            {
                Kit.WarnOnce("MelviRix.hub.dialog",
                             "The dialog window was not found (game update?): the collection page can't uninstall.");
                return;
            }
            dialog.Open(new UIDialogWindowData
            {
                Title = HubStrings.Format("dlg_title", item.Name),
                Text = HubStrings.Format("dlg_text", item.Name),
                OkBtnData = new UIDialogWindowData.ButtonData(() => { HubCollection.Subscribe(item.Id, false); dirty = true; },
                                                              HubStrings.Get("btn_uninstall"), null, true, GameKey.Select, ""),
                BackBtnData = new UIDialogWindowData.ButtonData(null, LLBase.L("btn_cancel"), null, true, GameKey.Back, ""),
            });
        }
    }
}
