/*
 * Tracks VoIP apps as filtered and unfiltered lists. It has an override mode in which callers add
 * or remove apps by name, can be refreshed on demand, and exposes InitializedTask for callers to
 * await.
 */
using ElteRen.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElraBex.Events;

namespace ElteRen.Interfaces;

public interface IProvideVoipDetection : IDisposable
{
  event EventHandler<EventArgs> VoipAppsChanged;

  string VoipAppsMessage { get; }
  List<VoipAppModel> ReportedVoipAppModels { get; }
  List<VoipAppModel> ReportedVoipAppModelsUnfiltered { get; }
  bool VoipAppsOverridden { get; set; }

  public void AddOverriddenVoipApp(string app);
  public void RemoveOverriddenVoipApp(string app);
  public void ForceRefresh();

  public Task InitializedTask { get; }
}
