/// <summary>
/// LwoContentSource — the LightWave source file behind the open model or project,
/// or "" when there is none.
/// </summary>
public static class LwoContentSource {
	/// <summary>The LightWave model behind the project: the currently loaded model when it is LightWave source,
	/// else the model the project itself was saved from.</summary>
	public static string Current() {
		// The loaded model wins over the remembered project source.
		ModelImporter importer = ImageDialogFolder.CurrentModelImporter();
		if (importer != null && LightwaveContentFolder.IsLwo(importer.currentFilePath)) {
			return importer.currentFilePath;
		}
		if (LightwaveContentFolder.IsLwo(projectLwoPath)) {
			return projectLwoPath;
		}
		return "";
	}

	/// <summary>Called when a project is loaded or saved: remembers the model behind it when that model is LightWave source.</summary>
	public static void RememberProjectSource(string sourceModelPath) {
		// A source that is not LightWave clears the remembered path.
		projectLwoPath = LightwaveContentFolder.IsLwo(sourceModelPath) ? sourceModelPath : "";
	}

	public static void Clear() {
		projectLwoPath = "";
	}

	/// <summary>
	/// Holds "" or a path that passed IsLwo when it was set.
	/// </summary>
	public static string projectLwoPath = "";
}
