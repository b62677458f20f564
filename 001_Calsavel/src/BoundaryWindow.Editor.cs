/*
 * Fills and refreshes the boundary editor for the selected row. FillEditorCore hides every editor
 * control, then branches on the row kind: contacts, sides, porous bodies and solid bodies each
 * have their own path, and the rest are opening or face rows. For those it loads the type list,
 * the value, the heat cards, the direction, the turbulence and the temperature, then calls
 * SyncEditor. SyncEditorCore reads back the chosen role and kind to set visibility, labels, units
 * and the description. The loading flag and the syncing counter keep handlers wired through Picked
 * from writing while controls are filled by code.
 */
using Calsavel.CadShape;
using static Calsavel.Effects;

namespace Calsavel;

public sealed partial class BoundaryWindow : PanelForm
{
/// <summary>
/// True only when heat is studied and the flow has conduction on; a null Flow counts as false.
/// </summary>
bool SolidHere => HeatHere && (study.Flow?.Conduction ?? false);

void FillEditorCore(BRow r)
{
	// Set before any control changes so Picked handlers ignore the fill; the finally block clears
	// it on every early return and on exceptions.
	loading = true;
	try
	{
		// Everything starts hidden so each branch below only has to show its own controls.
		foreach (Control o in new Control[]
		{
			typeL, type, kind, valueL, value, unit,
			terrainL, terrain, fanL, fanEd, dirL, dir, vec,
			turbL, turbI, turbU1, turbLen, turbU2, turbReset,
			tempL, tempBox, tempU, emisBox, emisU,
			pickBtn, allBtn, splitBtn, mergeBtn, removeBtn
		})
			o.Visible = false;
		if (turbPresets is not null)
			turbPresets.Visible = false;
		typeL.Text = "Type:";
		dirL.Text = "Direction:";
		matL.Visible = solidBox.Visible = false;
		faceCards.Visible = contactPanel.Visible = false;
		roughL.Visible = roughBox.Visible = false;
		// A null row also matches here, so clearing the selection ends porous axis placement as
		// well.
		if (r is not { Kind: "porous" })
		{
			porBody = null;
			PorousAxis.Clear(doc);
			// Axis placement belongs to the porous body that is selected;
			// selecting anything else ends it.
			if (mode == "paxis")
			{
				StopInteraction();
				StartBrowse();
			}
		}
		// Contact rows are sent off before the null check, so r is tested for null here first.
		if (r is not null && (r.Kind == "contacts" || r.Kind == "contact"))
		{
			porBox.Visible = false;
			FillContact(r);
			return;
		}
		if (r is null)
		{
			selLabel.Text = "Select a row.";
			return;
		}
		// A face-count suffix is added unless the row is a non-body with at most one face, or the
		// label already names its count. Example: an opening "Inlet" with 3 faces becomes "Inlet ·
		// 3 faces".
		selLabel.Text = r.Label + ((r.Kind != "body" && r.Faces.Count <= 1)
			|| r.Label.Contains($"{r.Faces.Count} faces")
			? "" : $" · {r.Faces.Count} faces");
		// A failure while assigning colours only hides the swatch; it does not abort the fill.
		try
		{
			var colours = BoundaryColours.Assign(rows);
			swatch.Visible = UserSettings.Load().BoundaryColours
				&& colours.TryGetValue(r.Key, out _);
			if (swatch.Visible) swatch.ForeColor = colours[r.Key];
		}
		catch
		{
			swatch.Visible = false;
		}
		oneBoundary.Visible = multi.Count > 1;
		// Example: three single-face boundaries read "3 faces selected"; two boundaries with 4 and
		// 1 faces read "2 boundaries selected (5 faces)".
		if (multi.Count > 1)
		{
			int faces = multi.Sum(m => m.Faces.Count);
			selLabel.Text = multi.All(m => m.Faces.Count == 1)
				? $"{faces} faces selected"
				: $"{multi.Count} boundaries selected ({faces} faces)";
			if (MultiDiffers)
				selLabel.Text += " · their types differ now: the one you "
					+ "set applies to all";
		}
		mergeBtn.Visible = Selected().Count > 1;
		if (r.Kind == "side")
		{
			FillSide(r);
			return;
		}
		porBox.Visible = false;
		if (r.Kind == "porous")
		{
			// A porous body is not a boundary: the flow passes through it.

			type.Visible = typeL.Visible = false;
			pickBtn.Visible = allBtn.Visible = false;
			FillSolid(r);
			FillPorous(r);
			desc.Text = "Porous body: part of the fluid; the flow passes "
				+ "through it and loses pressure by its resistance. Give the "
				+ "resistance from the datasheet (pressure drops at face "
				+ "velocities: the flow ÷ its face area), from a perforated "
				+ "plate's or a wire screen's open area, or from a honeycomb's "
				+ "cell density; then say which way the flow can pass.";
			return;
		}
		typeL.Visible = type.Visible = r.Editable;
		type.Items.Clear();
		typeHasUnset = false;
		if (r.Kind == "body")
		{
			// Bodies offer just two roles; index 1 is selected only for slip symmetry, and any
			// other tag or no tag shows Wall.
			typeRoles = [Role.Wall, Role.SlipSymmetry];
			type.Items.AddRange(["Wall (no-slip)", Roles.Info(Role.SlipSymmetry).Label]);
			type.SelectedIndex = r.Tag?.Role == Role.SlipSymmetry ? 1 : 0;
			pickBtn.Visible = true;
			allBtn.Visible = true;
			allBtn.Text = expanded.Contains(r.Body.Name)
				? "Hide the faces" : "Show all faces";
			typeL.Text = "Its faces in the fluid:";
			FillSolid(r);
			desc.Text = SolidHere
				? "Solid body: its material, the heat it makes, and what happens to heat on its faces that are not against the fluid (below)."
				: "Solid body: all its faces are walls of this type. "
				  + "\"Pick faces that differ…\" gives single faces their own type.";
			return;
		}
		// The role list depends on the row: openings, indented rows (faces under a body) and
		// top-level fluid boundaries each get their own.
		if (r.Kind == "opening")
			typeRoles = [Role.Inlet, Role.Outlet, Role.OpenFarField];
		else if (r.Indent > 0)
			typeRoles = SolidFaceTypes;
		else
		{
			// Internal flow lists Inlet, Outlet and Wall, then appends the row's current role when
			// it is anything but Unset, Outlet or Wall, so that role can still be shown as
			// selected.
			typeRoles = study?.Type == FlowType.Internal
				? [Role.Inlet, Role.Outlet, Role.Wall,
					..(r.Tag is not null && r.Tag.Role is not (Role.Unset or Role.Outlet or Role.Wall)
						? new[] { r.Tag.Role } : [])]
				: FluidTypes;
			// Only this branch puts a leading "(not set: …)" entry in the list, which shifts every
			// role index by one; SelectedRole and the selection below undo that shift.
			typeHasUnset = true;
			type.Items.Add((r.Default ?? "") == Roles.Info(Role.SlipSymmetry).Label
				? "(not set: " + Roles.Info(Role.SlipSymmetry).Label + ")"
				: "(not set: Wall)");
		}
		foreach (var t in typeRoles)
			type.Items.Add(Roles.Info(t).Label);
		// The combo is widened to its widest item plus a scrollbar, never below 170 scaled pixels.
		int liw = Ui.Px(170);
		foreach (object o in type.Items)
			liw = Math.Max(liw, TextRenderer.MeasureText(
				o.ToString(), type.Font).Width
				+ SystemInformation.VerticalScrollBarWidth + Ui.Px(10));
		if (type.Width != liw) type.Width = liw;
		int ti = r.Tag is null ? -1 : Array.IndexOf(typeRoles, r.Tag.Role);
		// Example: with the unset entry present and the tag's role at position 2 of typeRoles,
		// index 3 is selected; with no tag, or a role not in the list, index 0 is selected.
		type.SelectedIndex = ti >= 0 ? ti + (typeHasUnset ? 1 : 0) : 0;
		removeBtn.Visible = (r.Indent > 0 && r.Tag is not null)
			|| r.Kind == "opening";
		removeBtn.Text = r.Kind == "opening"
			? "Remove the opening" : "Remove (back to the body's type)";
		splitBtn.Visible = r.Faces.Count > 1;
		// With no tag, a default built from the selected role (or Wall) fills the kind and value
		// fields; it is not assigned to the row.
		var tag = r.Tag ?? new Roles.Tag
		{
			Role = SelectedRole() ?? Role.Wall,
			Value = Roles.Info(SelectedRole() ?? Role.Wall).Default
		};
		KindsFor(tag.Role, r);
		// Heat tags keep their own kind, walls show "none", and other roles show their kind or
		// fall back to "speed".
		SelectKind(tag.IsHeat ? tag.Kind
			: tag.Role is Role.Wall ? "none" : tag.Kind ?? "speed");
		if (tag.Kind == "fan")
			value.Text = "";
		else if (tag.IsHeat)
			PutHeat(tag.Kind, tag.Value);
		else
			Put(value, ValueQ(tag.Role, kind.SelectedIndex), tag.Value);

		// Emissivity falls back from the tag's own positive value to the study's wall emissivity,
		// then to 0.9.
		emisBox.Text = (tag.Emis > 0 ? tag.Emis : study.Flow?.EmisWalls ?? 0.9)
			.ToString("0.##", ci);
		// The room setting stays fixed unless heat is on and this row is a face of a body listed
		// among the study's solids.
		faceCards.RoomFixed = !SolidHere || r.Indent <= 0 || r.Body is null
			|| !study.Solids.Any(b => b.Name == r.Body.Name);
		faceCards.Load(tag.IsHeat ? tag.Kind : "heat_none", tag.Value,
			tag.Preset, tag.TaC, tag.Emis > 0 ? tag.Emis
				: (study.Flow?.EmisWalls ?? 0.9),
			RoomC, study.Flow?.Radiation ?? false, us);
		// The face cards are told where the default emissivity comes from: the body's stored value
		// when it is positive, otherwise its material's.
		if (r.Indent > 0 && r.Body is not null
			&& study.Solids.Any(b => b.Name == r.Body.Name))
		{
			var bt = Store.ReadBody(r.Body);
			var (bm, bi) = Materials.For(bt, r.Body);
			if (bt is not null && bt.Emis > 0)
				faceCards.EmisFrom(bt.Emis, "the body's value", null, tag.Emis);
			else
				faceCards.EmisFrom(bm.Emis, EmisSource(bm, bi), EmisMetal(bm),
					tag.Emis);
		}
		FillRough(r.Tag);
		fanEd.SetUnits(us);
		fanEd.SetCurve(tag.Kind == "fan" ? tag.FanCurve : null,
			tag.Kind == "fan" && FanMath.IsLinear(tag.Curve));
		// A tag without a terrain falls back to category "II"; if no entry matches, FindIndex
		// gives -1 and nothing is selected.
		terrain.SelectedIndex = Array.FindIndex(Terrain.All,
			t => t.Cat == (tag.Terrain ?? "II"));
		// A generic face can be told to blow along a feature axis instead
		// of along its own (possibly skewed) normal.
		var feat = Roles.FeatureOf(tag.Dir);
		dir.Items.Clear();
		dir.Items.AddRange(["Normal to the face",
			feat is null ? "Along a flat face's normal…"
				: "Along " + feat.Value.Item2 + " (follows it)",
			"Vector (x, y, z)"]);
		// A direction that follows a feature selects index 1, an explicit vector selects 2, and no
		// vector selects 0 (normal).
		var vecDir = feat is not null ? Roles.DirOf(doc, tag) : tag.DirVector;
		dir.SelectedIndex = feat is not null ? 1
			: vecDir is null ? 0 : 2;
		try
		{
			// Taking the absolute value of the dot product makes the normal's sign irrelevant, and
			// Min(1, …) keeps Acos from a rounding error above 1. Example: a dot product of 0.5
			// shows "60° off normal". Any error blanks the text.
			double[] fn = r.OutNormal
				?? (r.Faces.Count > 0 ? Geometry.Normal(r.Faces[0]) : null);
			dirAngle.Text = vecDir is not null && fn is not null
				? Fmt.F(Math.Acos(Math.Min(1, Math.Abs(Geometry.Dot(vecDir, fn))))
					* 180 / Math.PI, "0") + "° off normal" : "";
		}
		catch { dirAngle.Text = ""; }
		// Each component is rounded to 4 decimals and formatted with ci, the same culture used for
		// the emissivity box.
		vec.Text = vecDir is null ? ""
			: string.Join(", ", vecDir.Select(x =>
				Math.Round(x, 4).ToString(ci)));
		// Turbulence is filled only from inlet tags that carry their own values; temperature is
		// filled from any inlet tag.
		FillTurb(r.Tag is { Role: Role.Inlet, TurbOwn: true } ? r.Tag : null);
		FillTemp(r.Tag is { Role: Role.Inlet } ? r.Tag.TempC : null);
		// This runs while loading is still true, so the visibility changes it makes do not fire
		// the handlers.
		SyncEditor();
	}
	finally
	{
		loading = false;
	}
}

Role? SelectedRole()
{
	// Removes the offset of the unset entry. Example: index 0 with the unset entry present gives
	// -1, which returns null, meaning not set.
	int i = type.SelectedIndex - (typeHasUnset ? 1 : 0);
	return i < 0 || i >= typeRoles.Length ? null : typeRoles[i];
}

// A pick that happens while the window is being loaded must not write
// back anything.
void Picked(ComboBox c, Action a)
{
	c.SelectedIndexChanged += delegate
	{
		if (loading || syncing > 0) return;
		a();
	};
}

void SyncEditor()
{
	// A counter rather than a flag, so nested syncs stay suppressed until the outermost one
	// finishes.
	syncing++;
	try
	{
		SyncEditorCore();
	}
	finally
	{
		syncing--;
		// Runs after every sync, even a failed one, so the accessible names match the labels just
		// set.
		NameBoxes();
	}
}

// The same labels belong in the accessibility tree: a screen reader
// announcing them is what keeps the editor usable. Values follow what is
// on screen, so the names are computed here.

void NameBoxes()
{
	// Example: "Flow rate:" becomes "Flow rate"; a null label gives "Value".
	value.AccessibleName = (valueL.Text ?? "Value").TrimEnd(':', ' ');
	vec.AccessibleName = "Direction vector";
	turbI.AccessibleName = "Turbulence intensity";
	turbLen.AccessibleName = "Turbulence length scale";
	tempBox.AccessibleName = "Inlet temperature";
	emisBox.AccessibleName = "Emissivity";
}

void SyncEditorCore()
{
	// Same width rule as the type combo, with a 150 scaled-pixel minimum.
	int w = Ui.Px(150);
	foreach (object o in kind.Items)
		w = Math.Max(w, TextRenderer.MeasureText(
			o.ToString(), kind.Font).Width
			+ SystemInformation.VerticalScrollBarWidth + Ui.Px(10));
	if (kind.Width != w) kind.Width = w;
	BRow r = Cur;
	if (r is null)
	{
		desc.Text = "";
		return;
	}
	if (r.Kind == "side")
	{
		if (r.Side == "up")
		{
			// The speed unit is the same in both wind modes and follows
			// the unit system.
			bool vel = kind.SelectedIndex == 0;
			unit.Text = Units.Unit(Q.WindSpeed, us);
			// Index 0 is the wind-profile mode, which takes the basic wind speed; otherwise the
			// speed is one uniform velocity.
			valueL.Text = vel ? "v_b,0:" : "Velocity:";
		}
		if (r.Side == "floor")
		{
			// The terrain belongs to the floor when it is the ground.
			bool floorGround = type.SelectedIndex == 0;
			terrainL.Visible = terrain.Visible = floorGround;
		}
		desc.Text = r.Side switch
		{
			"up" => "Upstream side: the wind enters here. "
				+ "Wind EN 1991-1-4 builds the profile from v_b,0 (national "
				+ "wind map) and the floor's terrain; Uniform velocity = one "
				+ "velocity at every height.",
			"down" => "Downstream side: the flow leaves at ambient pressure. "
				+ "Set by Calsavel.",
			"sides" => "Sides and top: far from the part, so they only guide "
				+ "the flow (slip). Set by Calsavel.",
			"floor" => "Floor: Ground = the earth under the wind, with its "
				+ "terrain category (roughness); the EN wind profile needs it. "
				+ "Open = the part floats in free air.",
			"upaxis" => "Up: the direction lift is measured along (drag is "
				+ "along the wind, side force square to both). Calsavel "
				+ "starts from the up set for this part in the 3D view; "
				+ "pick the axis that points to the sky when the part is in "
				+ "use. A face typed Ground sets it instead.",
			_ => ""
		};
		tips.SetToolTip(type, desc.Text);
		tips.SetToolTip(dir, desc.Text);
		return;
	}
	if (r.Kind == "body")
	{
		desc.Text = SolidHere
			? "Solid body: heat flows through it, by its material, and out "
			  + "through its faces into the fluid. Its faces are walls of this "
			  + "type; \"Pick faces that differ…\" gives single faces their own "
			  + "type."
			: "Solid body: all its faces are walls of this type. "
			  + "\"Pick faces that differ…\" gives single faces their own type.";
		tips.SetToolTip(type, desc.Text);
		return;
	}
	// When "not set" is chosen while heat is studied, the row is edited as a Wall so its heat
	// cards still appear; otherwise the role stays null.
	Role? rl = SelectedRole() ?? (typeHasUnset && HeatHere ? Role.Wall : null);
	bool inlet = rl == Role.Inlet, outlet = rl == Role.Outlet;
	bool ground = rl == Role.Ground;
	desc.Text = Explain(rl, study, r) + (outlet ? OutletNote : "");
	tips.SetToolTip(type, desc.Text);
	KindsFor(rl, r);
	bool heat = rl == Role.Wall && HeatHere;
	// Outlet kinds show only when KindsFor loaded the "outletpart" set.
	bool koutlet = outlet && kindsLoaded == "outletpart";
	kind.Visible = inlet || koutlet;
	faceCards.Visible = heat;
	roughL.Visible = roughBox.Visible = rl == Role.Wall
		&& study.Type == FlowType.Internal && r.Kind != "opening";
	if (roughBox.Visible) SyncRough();
	value.Visible = unit.Visible = valueL.Visible = inlet || outlet;
	bool fan = inlet && IsFan;
	string k = KindKey;
	// Example: an inlet of kind "flow" reads "Flow rate:", an outlet whose loaded kinds are not
	// "outletpart" reads "Pressure:".
	valueL.Text = inlet ? k == "wind" ? "v_b,0:"
			: k == "flow" ? "Flow rate:"
			: k == "ptotal" ? "Total pressure:" : "Velocity:"
			 : koutlet && k == "flow" ? "Flow rate:" : "Pressure:";
	// A fan inlet hides the single value and shows the fan curve editor instead.
	unit.Visible = value.Visible = valueL.Visible = (inlet || outlet) && !fan;
	fanL.Visible = fanEd.Visible = fan;
	// "above ambient" is added for outlets, except flow-rate outlets, and for total-pressure
	// inlets; other roles get no unit.
	unit.Text = inlet || outlet
		? Units.Unit(ValueQ(rl!.Value, kind.SelectedIndex), us)
			+ (outlet && !(koutlet && k == "flow") || k == "ptotal"
				? " above ambient" : "")
		: "";
	value.Width = Ui.Px(80);
	if (inlet && k == "fan")
		desc.Text = "Fan: the fan blows in here. The flow follows from its curve "
			+ "and the part's resistance: the run finds the operating point (the "
			+ "flow it delivers and the pressure it gives there).";
	else if (inlet && k == "ptotal")
		desc.Text = "Pressure (total): the total pressure feeding this inlet, above "
			+ "ambient (a supply line, a plenum, a room). The flow follows from the "
			+ "part; with several such inlets the run finds how the flow splits.";
	if (heat)
	{
		// Wetted means every face of the row touches the fluid; a row with no faces is never
		// wetted.
		bool solid = SolidHere && r.Indent > 0 && r.Body is not null
			&& study.Solids.Any(b => b.Name == r.Body.Name);
		bool wet = solid && r.Faces.Count > 0
			&& r.Faces.All(f => BoundaryModel.Wetted(study)
				.Contains(BoundaryModel.Key(f)));
		// Set when the row is the fluid's wall and its first face lies against another body; that
		// body's name then drives the text.
		string body = SolidHere && st0FluidWall(r)
			&& r.Faces.Count > 0
			&& BoundaryModel.Against(study).TryGetValue(
				BoundaryModel.Key(r.Faces[0]), out var against)
			? against : null;
		if (body is not null)
			desc.Text = $"What happens to heat at this face? It lies against {body}: "
				+ $"heat passes between the fluid and {body} here by itself, so a "
				+ $"setting here changes nothing. Heat made in {body}: its row; "
				+ "what happens on its outside: its other faces.";
		else
			desc.Text = "What happens to heat at this face?" + (wet
				? " This face is against the fluid: heat passes into the fluid "
				  + "there by itself, so a setting here changes nothing. Heat "
				  + "made in " + r.Body.Name + ": give the body its power (its "
				  + "row); a heater on the outside: pick an outside face."
				: solid ? " This overrides " + r.Body.Name
					+ "'s default for its other faces."
				: st0FluidWall(r)
					? " This is the fluid's wall: the choice says what lies "
					  + "beyond it (insulation, the room, a liquid, a fixed "
					  + "temperature, a heater)."
				: "");
	}
	turbU2.Text = Units.Unit(TurbQ, us) + " length scale";
	// The terrain picker shows only for a Ground face whose category is not "II"; otherwise a
	// Ground face is set back to "II".
	bool tset = ground && terrain.SelectedIndex >= 0
		&& Terrain.All[terrain.SelectedIndex].Cat != "II";
	if (ground && !tset)
		terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == "II");
	terrainL.Visible = terrain.Visible = tset;
	// A direction other than the normal is allowed only for inlets of box or internal studies that
	// are neither fan nor total pressure and not on the part itself; any other inlet is forced
	// back to the normal.
	bool genericDir = inlet && (study.Type == FlowType.ExternalBox
			|| study.Type == FlowType.Internal) && k != "fan" && k != "ptotal"
		&& !PartFace(study, r);
	dirL.Visible = dir.Visible = inlet;
	dirAngle.Visible = inlet && dir.SelectedIndex != 0;
	dir.Enabled = genericDir;
	if (inlet && !genericDir) dir.SelectedIndex = 0;
	vec.Visible = inlet && genericDir && dir.SelectedIndex == 2;
	// Turbulence fields need a non-wind inlet whose tag has its own values; the reset button also
	// needs the turbOwn field.
	bool tvis = inlet && k != "wind" && (r.Tag?.TurbOwn ?? false);
	turbL.Visible = turbI.Visible = turbU1.Visible =
		turbLen.Visible = turbU2.Visible = tvis;
	if (turbPresets is not null) turbPresets.Visible = tvis;
	turbReset.Visible = tvis && turbOwn;
	bool tvisT = inlet;
	tempL.Visible = tempBox.Visible = tempU.Visible = tvisT;
	// The emissivity boxes are never shown here; emissivity is edited through the face cards.
	emisBox.Visible = emisU.Visible = false;
	tempL.Text = "Temperature:";
}
}
