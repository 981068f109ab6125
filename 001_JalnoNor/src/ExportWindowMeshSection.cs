/*
 * Builds the mesh card and mirrors the plan's mesh format and rig setting. The format chips carry
 * string keys; Key and Parse convert between those keys and MeshExportFormat, and an unknown value
 * maps to None in both directions. Picking a chip writes plan.meshFormat, updates the rig row and
 * scale line, and then calls owner.Refresh. The rig toggle writes plan.includeSceneRig and saves
 * it to user preferences without a refresh. Sync pushes plan values back into the controls.
 */
using System.Collections.Generic;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;
//
// ExportWindowMeshSection.cs
//
// The export window's MESH card: the format chips, the advisory, the FBX rig toggle and
// the measured-scale line.
//

public class ExportWindowMeshSection
{
	public ExportWindow owner;
	public VisualElement root;
	public Label advisory;
	public SegmentedControl formatSeg;
	public Toggle rigToggle;
	public VisualElement rigRow;
	public Label scaleLine;

	/// <summary>Builds the mesh section into the window column.</summary>
	public void Build(VisualElement parent, ExportWindow win)
	{
		owner = win;
		root = new VisualElement();
		root.style.marginLeft = 12f;
		root.style.marginRight = 12f;
		root.style.marginTop = 6f;

		root.Add(ExportWindow.SectionLabel("MESH", 0f));
		advisory = new Label("This model has UV maps that have changed. It is recommended that you export a new mesh.");
		advisory.style.whiteSpace = WhiteSpace.Normal;
		advisory.style.fontSize = 11f;
		advisory.style.marginBottom = 4f;
		// The advisory starts hidden until SetAdvisory(true) shows it.
		advisory.style.display = DisplayStyle.None;
		if (win.theme != null)
		{
			win.theme.SetAccentText(advisory, true);
		}
		root.Add(advisory);

		formatSeg = new SegmentedControl(win.theme);
		formatSeg.onChange = v =>
		{
			owner.plan.meshFormat = Parse(v);
			SyncRig();
			SyncScaleLine();
			owner.Refresh();
		};
		List<SegmentedControl.Option> opts = new List<SegmentedControl.Option>();
		opts.Add(Opt("none", "None", "No mesh file. Textures only."));
		opts.Add(Opt("fbx", "FBX", "One binary .fbx of the whole model, in centimeters."));
		opts.Add(Opt("glb", "GLB", "One .glb with the colour map embedded, in meters."));
		opts.Add(Opt("obj", "OBJ", "One .obj plus its .mtl, one group per submesh."));
		opts.Add(Opt("stl", "STL", "Geometry only, no UVs, no textures, in millimeters."));
		// The initially selected chip comes from the plan's current format.
		VisualElement segRow = formatSeg.Build(opts, Key(owner.plan.meshFormat));
		segRow.style.marginBottom = 4f;
		root.Add(segRow);

		rigRow = new VisualElement();
		rigRow.style.flexDirection = FlexDirection.Row;
		rigRow.style.alignItems = Align.Center;
		rigRow.style.marginTop = 2f;
		rigToggle = new Toggle();
		rigToggle.label = "Include camera and lights";
		rigToggle.tooltip = "FBX only. Graft the scene camera and lights into the file so the engine opens the same view.";
		rigToggle.SetValueWithoutNotify(owner.plan.includeSceneRig);
		rigToggle.RegisterValueChangedCallback(evt =>
		{
			owner.plan.includeSceneRig = evt.newValue;
			// The choice is also stored in user preferences, and owner.Refresh is not called here.
			UserPreferences.SaveFbxExportSceneRig(evt.newValue);
		});
		ExportWindow.StyleToggle(rigToggle, win);
		CheckboxToggle.Attach(rigToggle, win.theme);
		rigRow.Add(rigToggle);
		root.Add(rigRow);

		scaleLine = new Label("");
		scaleLine.style.fontSize = 10f;
		scaleLine.style.color = win.textDimColor;
		scaleLine.style.whiteSpace = WhiteSpace.Normal;
		scaleLine.style.marginTop = 2f;
		scaleLine.style.display = DisplayStyle.None;
		root.Add(scaleLine);

		// Sets the first visibility of the rig row and the scale line from the plan.
		SyncRig();
		SyncScaleLine();
		parent.Add(root);
	}

	/// <summary>Re-reads the mesh format and rig setting from the plan.</summary>
	public void Sync()
	{
		if (formatSeg != null)
		{
			formatSeg.SetValue(Key(owner.plan.meshFormat));
		}
		if (rigToggle != null)
		{
			rigToggle.SetValueWithoutNotify(owner.plan.includeSceneRig);
		}
		SyncRig();
		SyncScaleLine();
	}

	/// <summary>Shows the measured scale line only while a mesh is exported and a measure is set.</summary>
	public void SyncScaleLine()
	{
		if (scaleLine == null || owner == null)
		{
			return;
		}
		// Shown only when a mesh format is chosen and ExportMeasuredScale reports a measure.
		bool show = owner.plan.meshFormat != MeshExportFormat.None
			&& ExportMeasuredScale.HasMeasure(owner.measureState);
		scaleLine.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
		if (!show)
		{
			return;
		}
		float perUnit = ExportMeasuredScale.MmPerUnit(owner.measureState);
		// "0.###" gives at most three decimals: 25.4 prints "25.4" and 1.23456 prints "1.235".
		scaleLine.text = "At measured size: " + perUnit.ToString("0.###")
			+ " mm per unit, from " + ExportMeasuredScale.SourceName(owner.measureState) + ".";
	}

	/// <summary>Shows or hides the advisory strip.</summary>
	public void SetAdvisory(bool show)
	{
		if (advisory != null)
		{
			advisory.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
		}
	}

	void SyncRig()
	{
		if (rigRow != null)
		{
			// The rig row is visible only while FBX is the selected format.
			rigRow.style.display = owner.plan.meshFormat == MeshExportFormat.Fbx ? DisplayStyle.Flex : DisplayStyle.None;
		}
	}

	static SegmentedControl.Option Opt(string value, string label, string tip)
	{
		return new SegmentedControl.Option { value = value, label = label, tooltip = tip };
	}

	public static string Key(MeshExportFormat f)
	{
		switch (f)
		{
			case MeshExportFormat.Fbx: return "fbx";
			case MeshExportFormat.Glb: return "glb";
			case MeshExportFormat.Obj: return "obj";
			case MeshExportFormat.Stl: return "stl";
			// None and any other value map to "none".
			default: return "none";
		}
	}

	public static MeshExportFormat Parse(string key)
	{
		switch (key)
		{
			case "fbx": return MeshExportFormat.Fbx;
			case "glb": return MeshExportFormat.Glb;
			case "obj": return MeshExportFormat.Obj;
			case "stl": return MeshExportFormat.Stl;
			// Unrecognised keys, including an empty one, map to None.
			default: return MeshExportFormat.None;
		}
	}
}
