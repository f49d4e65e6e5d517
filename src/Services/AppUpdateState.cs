/*
 * Models update progress as a closed set of nested sealed subclasses, so callers switch on the
 * runtime type and read only the data that stage carries: a version and optional notes, a progress
 * value, or a failure message.
 */
namespace MELLEBEX.Services;

/// <summary>
/// Discriminated-union state machine for update progress.
/// </summary>
public abstract class AppUpdateState {
    public sealed class Idle : AppUpdateState { }

    public sealed class Available : AppUpdateState {
        public string Version { get; }
        public string? Notes { get; }

        public Available(string version, string? notes) {
            Version = version;
            Notes = notes;
        }
    }

    public sealed class Downloading : AppUpdateState {
        public double Progress { get; }

        public Downloading(double progress) {
            Progress = progress;
        }
    }

    public sealed class Installing : AppUpdateState { }

    public sealed class Failed : AppUpdateState {
        public string Message { get; }

        public Failed(string message) {
            Message = message;
        }
    }
}
