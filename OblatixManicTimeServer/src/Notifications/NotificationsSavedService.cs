using System;
using System.Reactive.Subjects;

namespace Oblatix.ManicTime.Server.Notifications
{
    /// <summary>
    /// Passes every save and delete of notifications on to whoever subscribes, such as live clients.
    /// </summary>
    public class NotificationsSavedService : IObserver<NotificationsSaved>, IObservable<NotificationsSaved>
    {
        private readonly Subject<NotificationsSaved> _subject = new Subject<NotificationsSaved>();

        public void OnNext(NotificationsSaved value) => _subject.OnNext(value);

        public void OnError(Exception error) => _subject.OnError(error);

        public void OnCompleted() => _subject.OnCompleted();

        public IDisposable Subscribe(IObserver<NotificationsSaved> observer) => _subject.Subscribe(observer);
    }
}
