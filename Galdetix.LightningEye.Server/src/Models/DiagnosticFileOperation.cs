using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Diagnostic sequence: STOPBTD is sent under normal timing, then every other command is sent with
/// BypassTimingProtocol set.
/// </summary>
public class DiagnosticFileOperation : SensorCommandsOperation {
	/// <summary>
	/// Creates a DiagnosticFileOperation by loading .rxc files from the configured base path.
	/// </summary>
	/// <param name="config">Diagnostic commands configuration containing base path and file names.</param>
	/// <param name="hasFsg">Whether the device has FSG (adds the FSG bypass file).</param>
	/// <param name="hasDirectionFinder">Whether the device has a DF board.</param>
	/// <param name="onCompleted">Optional callback invoked on completion.</param>
	public static async Task<DiagnosticFileOperation> CreateFromFilesAsync(
		DiagnosticCommandsConfig config,
		bool hasFsg = false,
		bool hasDirectionFinder = false,
		Func<SensorCommandsOperation, CancellationToken, Task>? onCompleted = null
	) {
		// Files load in this order: Base, then FSG if present, then DF if present, so replies come
		// back in that same order.
		SensorCommand[] commands = await BuildCommandListFromFilesAsync(config, hasFsg, hasDirectionFinder);
		return new DiagnosticFileOperation(commands, onCompleted);
	}

	/// <summary>
	/// Builds the command list by loading .rxc files for the current device configuration.
	/// </summary>
	private static async Task<SensorCommand[]> BuildCommandListFromFilesAsync(
		DiagnosticCommandsConfig config,
		bool hasFsg,
		bool hasDirectionFinder
	) {
		// A relative BasePath is resolved against the application directory, not the current
		// working directory.
		string basePath = Path.IsPathRooted(config.BasePath)
			? config.BasePath
			: Path.Combine(AppContext.BaseDirectory, config.BasePath);

		// STOPBTD* works without bypass
		List<SensorCommand> commands = [
			SensorCommand.From("STOPBTD")
		];

		// Bypass commands: must be sent with BypassTimingProtocol = true
		List<SensorCommand> bypassCommands = [
			SensorCommand.From("OUTMASK1") // Mask the output from the device to standardize the response count and order
		];

		// Load base commands from Base_*.rxc
		SensorCommand[] baseCommands = await SensorCommandHelper.LoadCommandsFromFile(
			Path.Combine(basePath, config.Files.Base)
		);
		// Base commands always run, while FSG and DF files are only read when their hardware flag
		// is set.
		bypassCommands.AddRange(baseCommands);

		// Load FSG commands from FSG_*.rxc if device has FSG
		if (hasFsg) {
			SensorCommand[] fsgCommands = await SensorCommandHelper.LoadCommandsFromFile(
				Path.Combine(basePath, config.Files.Fsg)
			);
			bypassCommands.AddRange(fsgCommands);
		}

		// Load DF commands from DF_*.rxc if device has direction finder
		if (hasDirectionFinder) {
			SensorCommand[] dfCommands = await SensorCommandHelper.LoadCommandsFromFile(
				Path.Combine(basePath, config.Files.DirectionFinder)
			);
			bypassCommands.AddRange(dfCommands);
		}

		// OUTMASK0 must come after every file's commands so that output masking covers all of
		// them.
		bypassCommands.Add(SensorCommand.From("OUTMASK0")); // Restore normal output
		bypassCommands.Add(SensorCommand.From("STARTBTD1")); // Balance STOPBTD0 from base/FSG files

		// Mark all bypass commands with BypassTimingProtocol = true
		commands.AddRange(bypassCommands.Select(c => new SensorCommand {
			Type = c.Type,
			Role = c.Role,
			Command = c.Command,
			Args = c.Args,
			IsGetQuery = c.IsGetQuery,
			BypassTimingProtocol = true
		}));
		
		// The copies made above leave the loaded SensorCommand instances unchanged and set the
		// bypass flag on each sent command.
		return commands.ToArray();
	}
	
	private DiagnosticFileOperation(
		SensorCommand[] commands,
		Func<SensorCommandsOperation, CancellationToken, Task>? onCompleted = null
	) : base(commands, onCompleted) { }
	
	public OperationResult BuildResult() {
		// ToDictionary throws if two commands produce the same command string, so a repeated
		// command across files fails here.
		Dictionary<string, SensorData> result = Commands.ToDictionary(c => c.ToCommandString(), c => c.Response);
		return new OperationResult(result);
	}
}
