/*
 * Battery exception record with settable id, battery link, state, type and times; ResolvedAt and
 * FirstValue are nullable.
 */
using System;
using SQLite;
using PelsaRix;
using System.Reactive;

namespace PelsaRix {
    public interface IBatteryException {
        string Id { get; set; }
        string BatteryId { get; set; }
        BatteryExceptionState State { get; set; }
        string ExceptionType { get; set; }
        System.DateTime StartedAt { get; set; }
        System.DateTime LastObservedAt { get; set; }
        System.DateTime? ResolvedAt { get; set; }
        int? FirstValue { get; set; }
    }
}
