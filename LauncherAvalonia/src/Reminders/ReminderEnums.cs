namespace LauncherAvalonia.Reminders;

// The values are stored as numbers (ReminderStore's schema and repeat_json), so they stay fixed.

public enum RepeatKind { Once = 0, Every = 1, Daily = 2, Weekly = 3 }

public enum ReminderState { Pending = 0, Fired = 1, Done = 2, Missed = 3 }

public enum ReminderScope { Local = 0, Network = 1 }

public enum ReminderSource { User = 0, AI = 1 }
