/*
 * Declares the event types published through the service event aggregator, each defined only by
 * its payload: a scheduled report id, an event-log entry, or SMTP settings with an encrypted
 * password.
 */
using Common.EventAggregator.Events;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlService {
    internal class ServiceEvents {

        public class ScheduledReportUpdatedEvent : CompositePresentationEvent<int> {
        }

        public class ReportSystemErrorEvent : CompositePresentationEvent<WcfEventLog> {
        }
        
        public class SmtpParametersUpdatedEvent : CompositePresentationEvent<(SmtpParameters parameters, string encryptedUserPassword)> {
        }
    }
}
