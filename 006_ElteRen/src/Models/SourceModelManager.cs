/*
 * Wires up the app's condition sources and optionally mirrors their changes over UDP.
 * AddServicesToHost registers every service and, for voip, orientation and contortion, picks one
 * implementation: a UDP-fed one, a fake one, or the local model, based on feature toggles.
 * CreateAndStart must run after the host is built, because it resolves services from
 * HostHelper.AppHost. It logs the initial conditions, forces the publisher services to be created,
 * then builds the manager. When a subscriber endpoint is configured, the manager forwards each
 * orientation and contortion change to a UdpPublisher. Dispose unhooks those handlers and disposes
 * the resolved singletons.
 */
using ElteRen.Helper;
using ElteRen.Interfaces;
using ElteRen.Models.ConditionPublishers;
using ElraBex.Helper;
using ElraBex.Interfaces;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net;

namespace ElteRen.Models
{
    public sealed class SourceModelManager : IDisposable
    {
        /// <summary>
        /// Null when the SubscriberIpAddress toggle is unset, so OnChanged does nothing in that
        /// case.
        /// </summary>
        private UdpPublisher UdpPublisher { get; }

        private SourceModelManager()
        {
            var udpEndpoint = FeatureToggles.GetValue(FeatureToggles.Feature.SubscriberIpAddress);

            if (udpEndpoint != null)
            {
                var tokens = udpEndpoint.Split(":");
                if (tokens.Length != 2 || !int.TryParse(tokens[1], out int port))
                {
                    throw new InvalidOperationException($"Malformed IP. Should be in the form <host ip>:<port>\nProvided: {udpEndpoint}");
                }
                UdpPublisher = new UdpPublisher(tokens[0], port);

                var orientation = HostHelper.AppHost.Services.GetRequiredService<IProvideOrientation>();
                var contortion = HostHelper.AppHost.Services.GetRequiredService<IProvideContortion>();

                // Each subscription is followed at once by a send of the current value, so the
                // receiver gets a full starting state rather than waiting for the first change.
                orientation.OrientationChanged += OnChanged;
                OnChanged(this, new OrientationEventArgs(orientation.ReportedOrientation));

                orientation.DisplayOrientationChanged += OnChanged;
                OnChanged(this, new DisplayOrientationEventArgs(orientation.ReportedDisplayOrientation));

                contortion.ContortionChanged += OnChanged;
                contortion.AngleChanged += OnChanged;
                OnChanged(this, new ContortionEventArgs(contortion.ReportedContortion, contortion.ScreenAngle, contortion.HingeAngle));
            }
        }

        private void OnChanged(object sender, EventArgs e)
        {
            UdpPublisher?.Send(e);
        }

        /// <summary>
        /// The registrations only describe services; the UdpSubscriber below is the exception and
        /// is built right away, so a bad port fails here.
        /// </summary>
        public static void AddServicesToHost(HostBuilderContext hostContext, IServiceCollection services, bool isHeadless = false)
        {
            // Headless runs log only warnings and above by default; interactive runs also log
            // information.
            var defaultLogLevel = isHeadless ? LogLevel.Warning : LogLevel.Information;

            services.AddLogging((builder) =>
            {
                LogHelper.CustomizeLogging(builder, hostContext, defaultLogLevel);
            });

            services.AddSingleton<ICLMMDeviceEnumerator, TelbeRia.Models.CLMMDeviceEnumerator>();
            services.AddSingleton<AudioDeviceNotificationClient>();
            services.AddSingleton<DeviceManager<TelvevexDevice>>();
            services.AddSingleton<IDataStore, RegistryDataStore>();
            services.AddSingleton<TelemetryReporter>();

            UdpSubscriber subscriber = null;
            var listenPort = FeatureToggles.GetValue(FeatureToggles.Feature.SourceFromUdpPort);
            if (listenPort != null)
            {
                // int.Parse throws on a non-numeric toggle value. The one subscriber instance is
                // shared by the UDP orientation and contortion sources.
                subscriber = new UdpSubscriber(IPAddress.Any, int.Parse(listenPort));
            }

            // The subscriber must exist before these calls, since it decides whether the UDP
            // sources are registered.
            AddVoipModel(services);
            AddOrientationModel(services, subscriber);
            AddContortionModel(services, subscriber, isHeadless);
            services.AddSingleton<ConditionPublisher>();
            services.AddSingleton<ActiveUserHelper>();
        }

        private static void AddVoipModel(IServiceCollection services)
        {
            if (FeatureToggles.GetValue(FeatureToggles.Feature.FakeVoipApps) != null)
            {
                services.AddSingleton<IProvideVoipDetection, Fakes.FakeVoipDetectionModel>();
            }
            else
            {
                services.AddSingleton<IProvideVoipDetection, VoipDetectionModel>();
            }
        }

        /// <summary>
        /// Precedence is: UDP subscriber first, then the FakeContortion toggle, then the local
        /// ContortionModel.
        /// </summary>
        private static void AddContortionModel(IServiceCollection services, UdpSubscriber subscriber, bool isHeadless)
        {
            if (subscriber != null)
            {
                services.AddSingleton<IProvideContortion>((provider) =>
                {
                    return new UdpContortion(subscriber);
                });
            }
            else if (FeatureToggles.GetValue(FeatureToggles.Feature.FakeContortion) != null)
            {
                services.AddSingleton<IProvideContortion, Fakes.FakeContortion>();
            }
            else
            {
                var publishEndpoint = FeatureToggles.GetValue(FeatureToggles.Feature.SubscriberIpAddress);

                // If telemetry is being published through UDP, always watch angle changes
                var notifyAngles = !isHeadless || publishEndpoint != null;
                services.AddSingleton<IProvideContortion>((provider) =>
                {
                    return new ContortionModel(notifyAngles);
                });
            }
        }

        private static void AddOrientationModel(IServiceCollection services, UdpSubscriber subscriber)
        {
            if (subscriber != null)
            {
                services.AddSingleton<IProvideOrientation>((provider) =>
                {
                    return new UdpOrientation(subscriber);
                });
            }
            else if (FeatureToggles.GetValue(FeatureToggles.Feature.FakeOrientation) != null ||
                     FeatureToggles.GetValue(FeatureToggles.Feature.FakeDisplayOrientation) != null)
            {
                services.AddSingleton<IProvideOrientation, Fakes.FakeOrientation>();
            }
            else
            {
                services.AddSingleton<IProvideOrientation, OrientationModel>();
            }
        }

        public static SourceModelManager CreateAndStart()
        {
            var voip = HostHelper.AppHost.Services.GetRequiredService<IProvideVoipDetection>();
            var orientation = HostHelper.AppHost.Services.GetRequiredService<IProvideOrientation>();
            var contortion = HostHelper.AppHost.Services.GetRequiredService<IProvideContortion>();

            var nl = Environment.NewLine;
            LogHelper.Logger.LogInformation("Initial conditions:{nl}Contortion: {Contortion}{nl}Orientation: {Orientation}{nl}Display Orientation: {DisplayOrientation}{nl}Voip: {Voip}",
                                            nl, contortion.ContortionMessage, nl, orientation.OrientationMessage, nl, orientation.DisplayOrientationMessage, nl, voip.VoipAppsMessage);

            // The resolved instances are discarded; resolving them forces the singletons to be
            // constructed now. The TelemetryReporter is resolved only if it is registered.
            HostHelper.AppHost.Services.GetRequiredService<ConditionPublisher>();
            HostHelper.GetOptionalService<TelemetryReporter>();

            // The constructor subscribes to the sources resolved above, which are the same
            // singletons.
            return new SourceModelManager();
        }

        public void Dispose()
        {
            HostHelper.AppHost.Services.GetRequiredService<ConditionPublisher>().Dispose();
            HostHelper.AppHost.Services.GetRequiredService<IProvideVoipDetection>().Dispose();
            var contortion = HostHelper.AppHost.Services.GetRequiredService<IProvideContortion>();
            // Handlers are removed before each source is disposed, so a disposed source is not
            // left holding a reference to this manager.
            contortion.ContortionChanged -= OnChanged;
            contortion.AngleChanged -= OnChanged;
            contortion.Dispose();
            var orientation = HostHelper.AppHost.Services.GetRequiredService<IProvideOrientation>();
            orientation.OrientationChanged -= OnChanged;
            orientation.DisplayOrientationChanged -= OnChanged;
            orientation.Dispose();
            HostHelper.AppHost.Services.GetRequiredService<DeviceManager<TelvevexDevice>>().Dispose();
            HostHelper.GetService<ActiveUserHelper>().Dispose();
        }
    }
}
