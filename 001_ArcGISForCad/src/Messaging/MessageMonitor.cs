/*
 * Sends timestamped status messages to observers in the IObservable pattern. Subscribers are kept
 * in one list. RelayMessage, RelayError and EndTransmission pass their calls to extension methods
 * on that list. The finalizer signals completion when the monitor is collected.
 */
using System;
using System.Collections.Generic;
using ArcGISForCad.Reactive;

namespace ArcGISForCad.Messaging
{
  public struct StatusMessage
  {
    public StatusMessage(Severity severity, string message, Exception ex = null)
    {
      // Local clock time at the moment the message is built.
      this.Time = DateTime.Now;
      this.MessageType = severity;
      this.Message = message;
    }
    
    public DateTime Time { get; }
    public string Message { get; }
    public Severity MessageType { get; }
  }
  
  public  class MessageMonitor : IObservable<StatusMessage>
  {
    private readonly List<IObserver<StatusMessage>> _subscribers = new List<IObserver<StatusMessage>>();


    public IDisposable Subscribe(IObserver<StatusMessage> subscriber)
    {
      // An observer that subscribes twice is stored once, so it receives each message once.
      if (!_subscribers.Contains(subscriber))
        _subscribers.Add(subscriber);

      return new Unsubscriber<StatusMessage>(_subscribers, subscriber);
    }

    public void RelayMessage(StatusMessage message)
    {
      _subscribers.RelayMessage(message);
    }

    public void EndTransmission()
    {
      _subscribers.SignalCompletion();
    }

    public void RelayError(Exception ex)
    {
      _subscribers.RelayError(ex);
    }

    ~MessageMonitor()
    {
      EndTransmission();
    }
  }
}
