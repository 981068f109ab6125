/*
 * Builds a card of buttons, each of which closes the window and hands off to a separate exporter
 * or dialog. Each kind has a readiness check that requires owner, the needed component references
 * and a loaded model of that kind. Sync uses these checks to enable or dim the rows and to swap
 * their tooltips, and each click handler runs its check again before acting. AddRow stores each
 * button's normal tooltip in userData so that SetRow can restore it after a row becomes available
 * again.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
//
// ExportWindowSpecialSection.cs
//
// The export window's SPECIAL EXPORTS card: one row per platform-shaped writer. Each row
// closes the window and opens that writer's own dialog. Rows are dimmed when the loaded
// model is not that kind.
//

public class ExportWindowSpecialSection
{
	public ExportWindow owner;
	public VisualElement root;
	/// <summary>
	/// The buttons are kept so Sync can dim them.
	/// </summary>
	Button skyboxBtn;
	Button robloxBtn;
	Button r15Btn;
	Button polyClothingBtn;
	Button polyFaceBtn;

	/// <summary>Builds the card into the window column.</summary>
	public void Build(VisualElement parent, ExportWindow win)
	{
		owner = win;
		root = new VisualElement();
		root.style.marginLeft = 12f;
		root.style.marginRight = 12f;
		root.style.marginTop = 6f;

		root.Add(ExportWindow.SectionLabel("SPECIAL EXPORTS", 10f));
		Label blurb = new Label("Platform-shaped writers. Each opens its own dialog; they ignore the settings above.");
		blurb.style.whiteSpace = WhiteSpace.Normal;
		blurb.style.fontSize = 10f;
		blurb.style.color = win.textDimColor;
		blurb.style.marginBottom = 4f;
		root.Add(blurb);

		skyboxBtn = AddRow("Export Skybox...", "Six cube faces at the platform maximum, or one equirectangular panorama, per the loaded sky's target preset.", OnSkybox);
		robloxBtn = AddRow("Export Roblox Clothing...", "An upload-ready 585x559 classic-clothing template PNG for create.roblox.com. Opens a Shirt / Pants picker.", OnRoblox);
		r15Btn = AddRow("Export Roblox R15...", "Shirt or Pants PNGs, the head's face texture, or a 15-part body kit for Studio. The picker says which are sellable as-is.", OnR15);
		polyClothingBtn = AddRow("Export Polytoria Clothing...", "Composites the painted parts into one 1024x1024 Polytoria clothing template PNG for polytoria.com/create.", OnPolytoriaClothing);
		polyFaceBtn = AddRow("Export Polytoria Face...", "The head's face texture alone, as a Polytoria face PNG.", OnPolytoriaFace);

		// Running Sync at the end of Build makes the rows match the loaded model as soon as the
		// card appears.
		Sync();
		parent.Add(root);
	}

	/// <summary>Dims the rows that do not fit the loaded model.</summary>
	public void Sync()
	{
		SetRow(skyboxBtn, SkyboxReady(), "No skybox is loaded. File > New > Skybox builds one.");
		SetRow(robloxBtn, RobloxReady(), "No Roblox R6 avatar is loaded. New Project > Roblox R6 builds one.");
		SetRow(r15Btn, R15Ready(), "No Roblox R15 avatar is loaded. New Project > Roblox R15 builds one.");
		// Both Polytoria rows share one check.
		bool polyOk = PolytoriaReady();
		SetRow(polyClothingBtn, polyOk, "No Polytoria avatar is loaded. New Project > Polytoria builds one.");
		SetRow(polyFaceBtn, polyOk, "No Polytoria avatar is loaded. New Project > Polytoria builds one.");
	}

	bool SkyboxReady()
	{
		return owner != null && owner.skyboxController != null && owner.skyboxExporter != null && owner.skyboxController.IsSkyboxLoaded();
	}

	bool RobloxReady()
	{
		return owner != null && owner.robloxAvatar != null && owner.robloxExportDialog != null && owner.robloxAvatar.IsRobloxAvatarLoaded();
	}

	bool R15Ready()
	{
		return owner != null && owner.r15Avatar != null && owner.r15ExportDialog != null && owner.r15Avatar.IsR15AvatarLoaded();
	}

	bool PolytoriaReady()
	{
		return owner != null && owner.polytoriaAvatar != null && owner.polytoriaExporter != null && owner.polytoriaAvatar.IsPolytoriaAvatarLoaded();
	}

	void OnSkybox()
	{
		// The check runs again because the model may have changed since the last Sync.
		if (!SkyboxReady())
		{
			return;
		}
		// The window closes before the platform writer starts.
		owner.Close();
		owner.skyboxExporter.ExportSkybox();
	}

	void OnRoblox()
	{
		if (!RobloxReady())
		{
			return;
		}
		owner.Close();
		owner.robloxExportDialog.Show();
	}

	void OnR15()
	{
		if (!R15Ready())
		{
			return;
		}
		owner.Close();
		owner.r15ExportDialog.Show();
	}

	void OnPolytoriaClothing()
	{
		if (!PolytoriaReady())
		{
			return;
		}
		owner.Close();
		owner.polytoriaExporter.ExportClothing();
	}

	void OnPolytoriaFace()
	{
		if (!PolytoriaReady())
		{
			return;
		}
		owner.Close();
		owner.polytoriaExporter.ExportFace();
	}

	Button AddRow(string label, string tooltip, Action onClick)
	{
		// The wrapper skips a null onClick instead of invoking it.
		Button btn = new Button(() => { if (onClick != null) { onClick(); } });
		btn.text = label;
		btn.AddToClassList("mesh-btn-row");
		btn.tooltip = tooltip;
		// userData keeps the normal tooltip, because SetRow overwrites tooltip with the reason
		// text while the row is unavailable.
		btn.userData = tooltip;
		btn.style.marginTop = 3f;
		btn.style.marginBottom = 0f;
		root.Add(btn);
		return btn;
	}

	void SetRow(Button b, bool available, string whyNot)
	{
		if (b == null)
		{
			return;
		}
		b.SetEnabled(available);
		// Unavailable rows are disabled and drawn at 0.45 opacity.
		b.style.opacity = available ? 1f : 0.45f;
		string stored = b.userData as string;
		b.tooltip = available
			? (stored != null ? stored : b.tooltip)
			: whyNot;
	}
}
