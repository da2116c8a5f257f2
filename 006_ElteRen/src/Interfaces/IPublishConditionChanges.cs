/*
 * Handles changed conditions, given an ExecuteAction and a flag for logging skipped writes. It
 * exposes its source, details and active configuration, and raises PublishedChange with
 * PublishedChangedEventArgs.
 */
using ElteRen.Events;
using ElteRen.Models;
using ElraBex.Models;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using Windows.Media.Devices;

namespace ElteRen.Interfaces;

public interface IPublishConditionChanges
{
  ExecuteAction PublishAction { get; }
  string Source { get; }
  string? Details { get; }
  string? ActiveConfiguration { get; }

  void HandleConditionChange(Conditions conditions, bool logWhenSkipWriting, ExecuteAction executeAction);
  void CleanUpIfNeeded();

  event EventHandler<PublishedChangedEventArgs>? PublishedChange;
}
