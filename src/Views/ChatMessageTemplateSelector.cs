/*
 * Chooses how a chat item is drawn. System messages get SystemTemplate, the user's own messages
 * get SentTemplate, and others get ReceivedTemplate. Items that are not ChatMessage fall back to
 * the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Views
{
    public sealed class ChatMessageTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// These templates are meant to be assigned in markup. An unassigned one is returned as
        /// null.
        /// </summary>
        public DataTemplate SystemTemplate { get; set; } = null!;
        public DataTemplate SentTemplate { get; set; } = null!;
        public DataTemplate ReceivedTemplate { get; set; } = null!;

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ChatMessage msg)
            {
                // IsSystem is checked first, so a system message that is also marked own still
                // gets SystemTemplate.
                if (msg.IsSystem) return SystemTemplate;
                return msg.IsOwn ? SentTemplate : ReceivedTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
