/*
 * Builds the commands the Find box offers in the standalone window, each with a title, the path to
 * where the feature lives, its search words and an action. Hook stores the host's shell and gives
 * Finder the Index method itself rather than a ready list. The actions reach the shell through S
 * only when they run. FinderCommands makes the workflow, post-processing, compare and help entries
 * and inserts the heat and porous ones the edition has; Index then adds opening a STEP file and a
 * heat study. Most actions either go to a numbered workflow step through GoToStep or need an open
 * part through WithDocument.
 */
using System;
using System.Collections.Generic;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>
    /// The commands of the Find box for the standalone window. The host hands over its window through
    /// <see cref="Hook"/>; the commands act on it when they run. The list itself is built in <see cref="Index"/>.
    /// </summary>
    public static class SoloFinder
    {
        /// <summary>
        /// Set by Hook and read through S; while it is null the list can still be built, but any
        /// command that reaches S throws.
        /// </summary>
        public static IFinderShell Shell;

        /// <summary>
        /// Call once the host window exists; calling it again replaces the shell that later
        /// commands use.
        /// </summary>
        public static void Hook(IFinderShell shell)
        {
            Shell = shell;
            // A method, not a list: Finder builds the commands by calling it.
            Finder.Commands = Index;
            // The lambda keeps the shell passed here, so settings open on it even if Shell is
            // later set to another.
            Finder.OpenSettings = () => shell.Settings();
        }

        /// <summary>The commands the Find box offers:
        /// the workflow steps + the new study + the help actions + the features panels.</summary>
        public static System.Collections.Generic.List<Finder.Cmd> Index()
        {
            // The workflow and post-processing entries come first, with the edition's heat and
            // porous entries already placed among them; the entries below go at the end.
            var cmds = FinderCommands();
            // Needs no open part, so it calls the shell directly rather than going through
            // WithDocument.
            cmds.Add(new Finder.Cmd("Open a STEP file", "PART › Open STEP… at the top left: a part from your CAD, saved as a STEP file (.step, .stp)",
                "open step stp file import load part cad model another", () => S.OpenStep()));
            // Offered only in an edition with heat; PresetHeat is raised just for the length of
            // NewStudy and set back to false in finally, whether NewStudy returns or throws.
            if (Edition.Heat)
                cmds.Add(new Finder.Cmd("A heat study: the temperatures of a part",
                    "New study › Heat: the temperatures of a part cooled by a flow or by still air; " +
                    "3 Fluid & flow › Heat adjusts it",
                    "heat study thermal temperature temperatures cooling cooled cool hot heat sink still air natural convection intent",
                    () => { SoloIntent.PresetHeat = true; try { S.NewStudy(); } finally { SoloIntent.PresetHeat = false; } }));
            // This is the list Finder receives; FinderCommands alone lacks the entries added here.
            return cmds;
        }

        // The host's window, looked up when a command runs: the list can be built before Hook is called.
        private static IFinderShell S => Shell ?? throw new System.InvalidOperationException("The Find index needs the main window (SoloFinder.Shell).");
        /// <summary>
        /// The helpers below give the command actions one set of names; the ones that act forward
        /// to the shell, and CloseStepWindows answers true for every step, so GoToStep always opens
        /// the step.
        /// </summary>
        static bool CloseStepWindows(int k) => true;
        /// <summary>
        /// Steps here count from 0 and the shell's from 1: GoToStep(5) from a post-processing entry
        /// asks the shell for Step(6).
        /// </summary>
        static void RunStep(int k) => S.Step(k + 1);
        static void Refresh() { }
        static void RunPendingNav() { }
        /// <summary>
        /// Only the text reaches the shell; kind and ok are not passed on.
        /// </summary>
        static void Show(string kind, string text, bool ok) => S.Say(text);
        /// <summary>
        /// Runs the action as it is, with nothing caught, so an exception from the report or the
        /// video reaches the caller unchanged.
        /// </summary>
        static void Guard(Action a) => a();
        static void StepReport() => S.Report();
        static void StepVideo() => S.Video();
        /// <summary>
        /// The document only gates the call in WithDocument; the shell's NewStudy is called without
        /// it.
        /// </summary>
        static void NewStudyOn(PartDocument d) => S.NewStudy();
        static void AiStudyOpen() => S.AiStudy();
        /// <summary>
        /// Does nothing with the key, and Explore.Show below does not call it.
        /// </summary>
        static void OpenExample(string key) { }
        static void ReapplyIcons() { }

        /// <summary>
        /// Builds a new list on each call, so a caller may add to it or insert into it, as Index
        /// does.
        /// </summary>
        public static System.Collections.Generic.List<Finder.Cmd> FinderCommands()
        {
            // The order here is the order before the edition inserts: index 2 is 1 Geometry, which
            // the inserts below push down.
            var cmds = new System.Collections.Generic.List<Finder.Cmd>
            {
                new Finder.Cmd("Fan at an inlet", "2 Boundaries › an inlet › Kind: Fan (its curve)",
                    "fan inlet curve blower ventilator supply", () => GoToStep(1)),
                new Finder.Cmd("2 Boundaries: inlets, outlets, walls", "Velocities, flow rates, pressures, fans at the openings",
                    "boundary boundaries inlet outlet wall opening speed velocity flow rate pressure total pressure condition", () => GoToStep(1)),
                new Finder.Cmd("1 Geometry: the fluid and the solid bodies", "Which body is the air or water, which are solid, which are left out",
                    "geometry body bodies fluid solid region air volume left out exclude material", () => GoToStep(0)),
                new Finder.Cmd("3 Fluid & flow: air, water, turbulence",
                    Edition.Heat ? "The fluid, its temperature, the turbulence model, heat and gravity" : "The fluid, its temperature, the turbulence model",
                    "fluid air water density viscosity temperature turbulence laminar model physics", () => GoToStep(2)),
                new Finder.Cmd("4 Mesh: the cells", "Draft, Standard or Fine; refinement near the walls",
                    "mesh cells grid refine refinement fine coarse resolution layers", () => GoToStep(3)),
                new Finder.Cmd("5 Run: start the simulation", "One case, a quick look, steady or transient",
                    "run start solve simulate calculation quick look transient steady time", () => GoToStep(4)),
                new Finder.Cmd("A sweep of the flow (Δp against flow)", "5 Run › What to run › A sweep of the flow: the system curve",
                    "sweep system curve several flows range characteristic resistance curve dp flow", () => GoToStep(4)),
                new Finder.Cmd("6 Post-processing: the results", "The numbers, the verdict and the 3D view side by side",
                    "result results post processing pictures streamline particle pressure drop velocity cut view", () => GoToStep(5)),
                new Finder.Cmd("Report: PDF, Word, PowerPoint", "6 Post-processing › ④ Make the report: the views you added, arranged, then made",
                    "report pdf word powerpoint document figures write", () => Guard(StepReport)),
                new Finder.Cmd("Video: a film of the flow", "6 Post-processing › Video: describe it or pick shots, render an MP4 (a run with 3D results)",
                    "video film movie animation mp4 gif studio narration", () => Guard(StepVideo)),
                new Finder.Cmd("Moving particles (animation)", "6 Post-processing › the 3D view › Streamlines › look: moving particles",
                    "particle particles animation animate moving flow movie", () => GoToStep(5)),
                new Finder.Cmd("Plot along a line (XY plot), copy the values",
                    "6 Post-processing › the 3D view › Probes › Draw a line on a cut: a chart along it, Copy values for Excel",
                    "line plot xy plot profile chart graph along a line over line probe export csv excel wake profile",
                    () => { GoToStep(5); PostWindow.OpenPanel("plot"); }),
                new Finder.Cmd("The value at a point, points kept as a table",
                    "6 Post-processing › the 3D view: point at a cut or the part; a click keeps the point " +
                    "(Probes lists them, Copy values)",
                    "probe point value at a point pick click hover number table read value",
                    () => { GoToStep(5); PostWindow.OpenPanel("plot"); }),
                new Finder.Cmd("Contour lines, colours in steps",
                    "6 Post-processing › the 3D view › Colours: colours in about 6, 10 or 16 steps; Contour lines on the cuts",
                    "contour contours isoline isolines bands banded steps levels round numbers legend", () => { GoToStep(5); PostWindow.OpenPanel("colour"); }),
                new Finder.Cmd("Pressure coefficient Cp", "6 Post-processing › the 3D view › Colours › pressure as Cp (around a part)", "cp pressure coefficient dimensionless q dynamic pressure", () => { GoToStep(5); PostWindow.OpenPanel("colour"); }),
                new Finder.Cmd("Wall shear stress and y+ on the part",
                    "6 Post-processing › the 3D view › Colours › the part by: wall shear stress or y+ (runs from 1.0.43); ① Check › Look at: Where the fluid rubs",
                    "wall shear stress friction skin friction tau yplus y+ y plus first cell wall function",
                    () => { GoToStep(5); PostWindow.OpenPanel("colour"); }),
                new Finder.Cmd("Heat transfer coefficient h on the part",
                    "6 Post-processing › the 3D view › Colours › the part by: heat transfer coefficient h " +
                    "(heat runs from 1.0.53; vs the air coming in, or a temperature you type); " +
                    "① Check › Look at: Heat transfer on the part",
                    "heat transfer coefficient htc h film coefficient convection nusselt wall heat flux hot spot cooling",
                    () => { GoToStep(5); PostWindow.OpenPanel("colour"); }),
                new Finder.Cmd("Iso-surface: a surface of one velocity or pressure", "6 Post-processing › the 3D view › Iso-surface (coloured by its value or by the colour-by field)", "iso surface isosurface isosurfaces contour 3d surface value wake shape", () => { GoToStep(5); PostWindow.OpenPanel("iso"); }),
                new Finder.Cmd("Streamlines from a line (a rake)", "6 Post-processing › the 3D view › Streamlines › from: a line you draw", "rake seed seeds line streamlines start from where", () => { GoToStep(5); PostWindow.OpenPanel("stream"); }),
                new Finder.Cmd("Sweep a cut through the flow", "6 Post-processing › the 3D view › Cuts › ▶ Sweep the cut", "sweep animate animation cut plane move moving slice", () => { GoToStep(5); PostWindow.OpenPanel("cuts"); }),
                new Finder.Cmd("Flow through a cut", "6 Post-processing › the 3D view, inside a part: a cut across the flow says how much passes through it", "flow rate through cut flux mass flow plane section volume flow", () => { GoToStep(5); PostWindow.OpenPanel("cuts"); }),
                new Finder.Cmd("Copy a picture of the 3D view", "6 Post-processing › the 3D view › Copy picture (3840 × 2160, with the legend)", "copy picture screenshot clipboard image png save picture paste", () => GoToStep(5)),
                new Finder.Cmd("Compare two runs in 3D", "Compare › Compare in 3D: both runs side by side, the same view and colours",
                    "compare 3d side by side two runs same colours difference visual", () => WithDocument(d => SoloFinder.CompareWindow.Open(d))),
                new Finder.Cmd("Measure: flow through a pipe, Δp between two places, force on a body",
                    "6 Post-processing › ① Check the result › Measure in this run (kept with the study)",
                    "measure measurement calculator flow through branch pipe cut section plane average mean pressure loss between two force moment body heat temperature mixed cup integrate", () => GoToStep(5)),
                new Finder.Cmd("Explore Calsavel: what it can do",
                    "HELP › Explore at the top: each capability, with Ask the Tutor",
                    "explore what can calsavel do capabilities features overview possible list help learn tour example examples", () => SoloFinder.Explore.Show(OpenExample)),
                new Finder.Cmd("Compare two runs",
                    "Side by side: two runs or studies, with what differs",
                    "compare comparison difference versus vs a b variant", () => WithDocument(d => SoloFinder.CompareWindow.Open(d))),
                new Finder.Cmd("New study", "A new study on this part",
                    "new study start begin first calsavel", () => WithDocument(d => NewStudyOn(d))),
                new Finder.Cmd("AI study: describe the simulation in words",
                    "The AI asks, proposes a plan, and on Go Calsavel sets up and runs the study",
                    "ai study describe words chat assistant agent automatic set up setup plan prompt text", () => AiStudyOpen()),
                new Finder.Cmd("Settings: units, cores, results folder", "Calsavel's settings",
                    "setting settings unit units imperial inch metric cores processors folder ai", () => SoloFinder.SettingsDialog.Show(ReapplyIcons)),
            };

            // The porous part, offered only in an edition that has it: after the heat entries, or third without heat.
            var porousCmd = new Finder.Cmd("A porous part: a filter, screen, perforated plate, honeycomb",
                "1 Geometry › the body's role: Porous; its resistance in 2 Boundaries " +
                "(datasheet Δp at face velocities, a plate's or screen's open area, a honeycomb's cell density) " +
                "and the way the flow passes",
                "porous filter screen mesh perforated plate grille resistance pressure drop datasheet core heat exchanger " +
                "media honeycomb monolith catalyst catalytic converter straightener one way axis uniformity foam packed bed", () => GoToStep(0));

            // Each Insert counts the entries already inserted, so they must stay in ascending
            // order. With heat and porous, the three heat entries take 2, 3 and 4, porous takes 5,
            // heat at a face 6, the sun 7 and a body's material 8, and 1 Geometry moves from 2 to
            // 9. Without heat, porous alone goes to 2, just before 1 Geometry.
            if (Edition.Heat)
            {
                // Opens 2 Boundaries through GoToStep(1), where a wall's power, flux or
                // temperature is set.
                cmds.Insert(2, new Finder.Cmd("Heat on a face: a chip, a heater, a hot wall",
                    "2 Boundaries › a wall › Power (W), Heat flux (W/m²) or Fixed temperature (heat sources on in 3 Fluid & flow)",
                    "heat heated hot power watt flux temperature chip heater cooling thermal warm", () => GoToStep(1)));
                cmds.Insert(3, new Finder.Cmd("Heat, gravity and radiation",
                    "3 Fluid & flow › Heat · Gravity · Radiation · your temperature limit",
                    "heat gravity buoyancy natural convection radiation emissivity limit thermal cooling", () => GoToStep(2)));
                cmds.Insert(4, new Finder.Cmd("Heat through solid parts: a heat sink, a chip, a housing",
                    "3 Fluid & flow › Heat › Also through the solid parts; each body's material and the heat it makes in 2 Boundaries",
                    "conduction solid body bodies heat sink fins chip component material aluminium copper steel plastic conduct watt hottest inside", () => GoToStep(2)));
                if (Edition.Porous)
                    cmds.Insert(5, porousCmd);
                cmds.Insert(6, new Finder.Cmd("What happens to heat at a face",
                    "2 Boundaries › a face or a solid body's other faces: insulated, still room air, a breeze or fan, liquid cooled, held at a temperature, heated with power",
                    "outside room ambient surroundings natural convection still air breeze fan liquid cooled cold plate water jacket held fixed temperature heater power face thermal condition adiabatic insulated radiation emissivity enclosure housing case outer surface h heat transfer coefficient film coefficient contact paste pad", () => GoToStep(1)));
                cmds.Insert(7, new Finder.Cmd("The sun on the part", "3 Fluid & flow › The room and the sun: W/m², a direction or a date, time and place; each body's absorptivity in 2 Boundaries",
                    "sun solar sunlight outdoor exposed irradiance absorptivity date time latitude longitude", () => GoToStep(2)));
                cmds.Insert(8, new Finder.Cmd("A body's material and the heat it makes", "2 Boundaries › a solid body › Material · Heat it makes (W)",
                    "material body power watt chip resistor coil motor heater component conductivity", () => GoToStep(1)));
            }
            else if (Edition.Porous)
                cmds.Insert(2, porousCmd);
            return cmds;
        }

        // A workflow step: close what is in the way, open the step, then refresh.
        internal static void GoToStep(int k)
        {
            // CloseStepWindows decides whether the step opens; refresh and pending navigation run
            // either way.
            if (CloseStepWindows(k)) RunStep(k);
            Refresh();
            RunPendingNav();
        }

        // An action on the open part, or a prompt to open one.
        internal static void WithDocument(System.Action<Calsavel.CadShape.PartDocument> a)
        {
            // Reading S throws when no shell has been hooked; a shell without an open part gets a
            // message instead of the action.
            var d = S.Doc;
            if (d is null) Show("find", "Open a STEP file first.", false); else a(d);
        }

        /// <summary>
        /// These forward to the shell and drop their arguments: both compare entries end in the
        /// same S.Compare(), and the Settings entry ends in S.Settings(), as Finder.OpenSettings
        /// does, without ReapplyIcons being called.
        /// </summary>
        private static class CompareWindow { public static void Open(PartDocument d) => SoloFinder.S.Compare(); }
        private static class Explore { public static void Show(System.Action<string> onExample) => SoloFinder.S.Explore(); }
        private static class SettingsDialog { public static void Show(System.Action iconsChanged) => SoloFinder.S.Settings(); }
    }
}
