// Stand-in for DevExpress WPF (DevExpress.Mvvm), which no registry serves: only the members
// MercuDyn's client uses. The messenger hands every call on to MvvmLight's messenger.
using System;
using System.Threading.Tasks;

namespace DevExpress.Mvvm
{
    public interface IMessenger
    {
        void Register<TMessage>(object recipient, Action<TMessage> action);
        void Send<TMessage>(TMessage message);
        void Unregister(object recipient);
    }

    /// <summary>Message bus: registrations, sending and unregistering go to MvvmLight's default messenger.</summary>
    public class Messenger : IMessenger
    {
        private Messenger()
        {
        }

        /// <summary>The application-wide messenger.</summary>
        public static IMessenger Default { get; } = new Messenger();

        public void Register<TMessage>(object recipient, Action<TMessage> action) =>
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register(recipient, action);

        public void Send<TMessage>(TMessage message) => GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(message);

        public void Unregister(object recipient) => GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(recipient);
    }

    public enum NotificationResult
    {
        /// <summary>
        /// The DevExpress enum also has other results, such as Activated, UserCanceled and
        /// TimedOut; this stub keeps only the one its notifications return.
        /// </summary>
        Dropped
    }

    public interface INotification
    {
        Task<NotificationResult> ShowAsync();
    }
}

namespace DevExpress.Mvvm.UI
{
    using System.Windows;
    using System.Windows.Media;
    using DevExpress.Mvvm.UI.Interactivity;

    /// <summary>Notification service placed in a page's Interaction.Behaviors.</summary>
    public class NotificationService : Behavior<FrameworkElement>
    {
        /// <summary>
        /// The stub never reads this flag, whereas the DevExpress service uses it to choose Windows
        /// 8 style toasts where the system offers them.
        /// </summary>
        public bool UseWin8NotificationsIfAvailable { get; set; }

        /// <summary>
        /// All three texts and the image are ignored here, whereas DevExpress builds the
        /// notification's content from them.
        /// </summary>
        public INotification CreatePredefinedNotification(string text1, string text2, string text3, ImageSource image)
        {
            return new PredefinedNotification();
        }

        /// <summary>The stand-in shows nothing: ShowAsync reports the notification as dropped.</summary>
        private sealed class PredefinedNotification : INotification
        {
            public Task<NotificationResult> ShowAsync() => Task.FromResult(NotificationResult.Dropped);
        }
    }
}

namespace DevExpress.Mvvm.UI.Interactivity
{
    using System.Collections.ObjectModel;
    using System.Windows;

    public abstract class Behavior : DependencyObject
    {
        protected DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviors of one element: each added behavior is attached to that element.</summary>
    public class BehaviorCollection : ObservableCollection<Behavior>
    {
        private readonly DependencyObject _owner;

        internal BehaviorCollection(DependencyObject owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(_owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var behavior in this)
                behavior.Detach();
            base.ClearItems();
        }
    }

    public static class Interaction
    {
        private static readonly DependencyPropertyKey BehaviorsPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly("Behaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        public static readonly DependencyProperty BehaviorsProperty = BehaviorsPropertyKey.DependencyProperty;

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorsPropertyKey, behaviors);
            }
            return behaviors;
        }
    }
}
