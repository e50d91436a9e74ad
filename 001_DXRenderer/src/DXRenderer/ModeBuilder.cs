/*
 * Turns JSON mode definitions kept in a per-user folder into generated HLSL shader files and
 * registers each one as a custom mode. Scan seeds the starter examples, reads each definition,
 * sanitizes its name, skips names ModeRegistry already holds and writes BuildHlsl's output to the
 * generated folder. SaveDefFile does the same for one definition after ValidateDef passes, and
 * DeleteDefFile undoes it. ValidateExpr is a hand-written tokenizer that checks user expressions
 * against whitelists before they are pasted into shader text. State shared across calls lives in
 * ModeRegistry.Custom, the static Titles map and the files on disk.
 */
using System.Text;
using System.Text.Json;
using static App.Text.StringTable;

namespace DXRenderer;

/// <summary>
/// Build-your-own-mode. A custom mode is a small JSON file that the system
/// generates an HLSL shader from. The generator wraps the described objects
/// in a raymarched scene with a camera and binds them to audio variables.
/// </summary>
public static class ModeBuilder
{
    /// <summary>
    /// Total object slot budget that BuildHlsl writes into the shader header and divides among the
    /// objects of one definition.
    /// </summary>
    private const int MaxObjectSlots = 10;

    private const string ShaderMainOpen = "float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target\n{\n    AudioData a = extractAudio();\n    float4 rg = RoomGeom, ra = RoomAmb, enf = EnfData;\n    float2 p = screenToAspect(uv);\n    p += vrParallax(2.0);\n    float silence = 1.0 - a.isSilent;\n\n    buildScene(a, rg, ra, enf);";
    private const string ShaderMarch = "    float t = 0.02;\n    float marchGlow = 0.0;\n    bool hit = false;\n    [loop] for (int i = 0; i < MARCH_STEPS; i++) {\n        float3 sp = camPos + rd * t;\n        float d = sceneSDF(sp);\n        marchGlow += 0.004 / (1.0 + d * d * 50.0);\n        if (d < 0.002) { hit = true; break; }\n        t += max(d * 0.7, 0.008);\n        if (t > 8.0) break;\n    }\n\n    if (hit) {\n        float3 hp = camPos + rd * t;\n        float3 n = sceneNormal(hp);\n        float3 vDir = normalize(camPos - hp);\n        int mat = hitMaterial(hp);\n        float diff = max(dot(n, normalize(float3(0.4, 0.8, 0.5))), 0.0);\n        float rim = pow(1.0 - max(dot(n, vDir), 0.0), 2.5);";
    private const string ShaderBackdrop = "    // Backdrop — depth gradient + starfield + nebula tint in the section hue\n    float3 bgCol = lerp(float3(0.003, 0.003, 0.008), float3(0.007, 0.003, 0.013), uv.y);\n    float stBg = hash21(floor(uv * 300.0));\n    bgCol += float3(0.6, 0.7, 0.9) * step(0.995, stBg) * 0.06;\n    bgCol += hsv(a.hueCenter, 0.55, 0.05) * exp(-length(p) * 1.6);\n    float3 col = bgCol + ra.x * float3(0.006, 0.005, 0.008);";
    private const string ShaderClose = "    col += a.brainCol * marchGlow * (0.01 + a.glow * 0.02) * silence;\n    col += ambientGlow(length(p), a) * 0.1 * silence;\n    col = hdrLimiter(col);\n    col *= (0.30 + silence * 0.70);\n    return float4(col, 1.0);\n}";

    /// <summary>
    /// Folder under the user's local application data that holds the JSON definitions; Scan and
    /// SaveDefFile create it on demand.
    /// </summary>
    public static readonly string CustomDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lucidrome", "custom-modes");
    /// <summary>
    /// Holds one generated shader per mode, named custom_&lt;name&gt;.hlsl; Scan, SaveDefFile,
    /// DeleteDefFile and GeneratedFileFor all build that same name.
    /// </summary>
    public static readonly string GenDir = Path.Combine(CustomDir, "generated");

    /// <summary>Display titles for scanned modes (name → title).</summary>
    public static readonly Dictionary<string, string> Titles = new();

    /// <summary>
    /// A bare identifier not followed by '(' must be in this set to pass ValidateExpr. It is also
    /// what gets remembered as the root, so the member rules for StringResource545, 548, 549 and
    /// 550 can apply to the next word after a dot.
    /// </summary>
    private static readonly HashSet<string> AllowedRoots = new()
    {
        StringResource765(), StringResource766(), StringResource767(), StringResource545(),
        StringResource768(), StringResource769(), StringResource548(), StringResource549(),
        StringResource550(), StringResource770(), StringResource771(), StringResource772(),
    };

    /// <summary>
    /// Extra roots that are accepted only when ValidateExpr runs with camera set. ValidateDef sets
    /// it for the camera fields alone, so object binds cannot use these roots.
    /// </summary>
    private static readonly HashSet<string> CameraRoots = new()
    {
        StringResource773(), StringResource774(), StringResource775(),
    };

    /// <summary>
    /// Member names allowed after a dot when the root before it is StringResource545(); any other
    /// word there is rejected with its own message.
    /// </summary>
    private static readonly HashSet<string> AudioFields = new()
    {
        StringResource776(), StringResource777(), StringResource778(), StringResource779(),
        StringResource780(), StringResource781(), StringResource782(), StringResource783(),
        StringResource784(), StringResource785(), StringResource786(), StringResource787(),
        StringResource788(), StringResource789(), StringResource790(), StringResource791(),
        StringResource792(), StringResource793(), StringResource794(), StringResource795(),
        StringResource796(), StringResource797(), StringResource798(), StringResource799(),
        StringResource800(), StringResource801(), StringResource802(), StringResource803(),
        StringResource804(), StringResource805(), StringResource806(), StringResource807(),
        StringResource808(), StringResource809(), StringResource810(), StringResource811(),
        StringResource812(), StringResource813(), StringResource814(), StringResource815(),
        StringResource816(), StringResource817(), StringResource818(), StringResource819(),
        StringResource820(), StringResource821(), StringResource822(), StringResource823(),
        StringResource824(), StringResource825(), StringResource826(), StringResource827(),
        StringResource828(), StringResource829(), StringResource830(), StringResource831(),
        StringResource832(), StringResource833(), StringResource834(), StringResource835(),
        StringResource836(), StringResource837(), StringResource838(), StringResource839(),
        StringResource840(), StringResource841(), StringResource842(), StringResource843(),
        StringResource844(), StringResource845(), StringResource846(), StringResource847(),
        StringResource848(), StringResource849(), StringResource850(), StringResource851(),
        StringResource852(), StringResource853(), StringResource854(), StringResource855(),
        StringResource856(), StringResource857(), StringResource858(),
    };

    /// <summary>
    /// Any identifier followed by '(' must be in this set, even when whitespace sits between them.
    /// This holds whether or not a dot precedes the identifier.
    /// </summary>
    private static readonly HashSet<string> AllowedFunctions = new()
    {
        StringResource859(), StringResource860(), StringResource861(), StringResource862(),
        StringResource863(), StringResource864(), StringResource865(), StringResource866(),
        StringResource867(), StringResource868(), StringResource869(), StringResource870(),
        StringResource871(), StringResource872(), StringResource873(), StringResource874(),
        StringResource875(), StringResource876(), StringResource877(), StringResource878(),
        StringResource879(), StringResource880(), StringResource881(), StringResource882(),
        StringResource883(), StringResource884(), StringResource885(), StringResource886(),
        StringResource887(), StringResource888(), StringResource889(), StringResource890(),
        StringResource891(), StringResource892(), StringResource893(), StringResource894(),
        StringResource895(), StringResource896(), StringResource897(), StringResource898(),
        StringResource899(), StringResource900(), StringResource901(), StringResource902(),
        StringResource903(), StringResource904(), StringResource905(), StringResource906(),
        StringResource907(), StringResource908(), StringResource909(), StringResource910(),
        StringResource911(), StringResource912(), StringResource913(), StringResource914(),
        StringResource915(), StringResource916(), StringResource917(), StringResource918(),
        StringResource919(), StringResource920(), StringResource921(), StringResource922(),
        StringResource923(), StringResource924(),
    };

    /// <summary>Scan the custom-modes folder: install the starter examples,
    /// load every user *.json whose name doesn't collide with an existing
    /// mode, generate its shader, and register it.</summary>
    public static void Scan()
    {
        // The outer try turns a failure to create folders or list files into a logged warning
        // instead of an exception for the caller. Parse failures are caught per file so one bad
        // file does not stop the rest. A failed shader write still ends the whole pass here.
        try
        {
            Directory.CreateDirectory(CustomDir);
            Directory.CreateDirectory(GenDir);
            // Seeding runs before the listing, so examples written now are loaded in this same
            // pass.
            SeedExamples();
            // The suffix is the same one SaveDefFile appends, so saved definitions are found on
            // the next scan.
            foreach (var file in Directory.GetFiles(CustomDir, "*" + StringResource618()))
            {
                ModeDef? def;
                // Case-insensitive matching lets JSON keys in any casing fill ModeDef properties.
                // Keys that are absent keep the defaults set in the class initializers.
                try { def = JsonSerializer.Deserialize<ModeDef>(File.ReadAllText(file),
                          new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                catch (Exception ex)
                {
                    DebugLogger.Warn($"ModeBuilder: skipping {Path.GetFileName(file)}: {ex.Message}");
                    continue;
                }
                // Only the name and the object count are checked on this path; ValidateDef is not
                // called here.
                if (def is null || string.IsNullOrWhiteSpace(def.Name) || def.Objects.Count == 0)
                {
                    DebugLogger.Warn($"ModeBuilder: skipping {Path.GetFileName(file)}: invalid");
                    continue;
                }
                // The name is sanitized before the collision test, so the name compared is the one
                // used for the file and the registry. For example, "Neon Tunnel" becomes
                // "neon_tunnel".
                def.Name = SanitizeFileName(def.Name);
                // Checking Custom as well as All catches two files whose names sanitize alike; the
                // first in directory order wins. It also means a second Scan skips, with a
                // warning, every mode a previous scan registered, and leaves that mode's shader as
                // it was.
                if (ModeRegistry.All.Contains(def.Name) || ModeRegistry.Custom.Contains(def.Name))
                {
                    DebugLogger.Warn($"ModeBuilder: '{def.Name}' collides with an existing mode — skipped");
                    continue;
                }
                // The shader is written before the name is registered, so a name added here has a
                // file that GeneratedFileFor can find.
                string hlsl = BuildHlsl(def);
                string genPath = Path.Combine(GenDir, $"custom_{def.Name}.hlsl");
                File.WriteAllText(genPath, hlsl);
                ModeRegistry.Custom.Add(def.Name);
                // A blank title adds no entry, so callers must handle a mode that has no title.
                if (!string.IsNullOrWhiteSpace(def.Title)) Titles[def.Name] = def.Title!;
                DebugLogger.Info($"ModeBuilder: loaded custom mode '{def.Name}' " +
                    $"→ {genPath} ({hlsl.Length} chars)");
            }
        }
        catch (Exception ex) { DebugLogger.Warn($"ModeBuilder: scan failed: {ex.Message}"); }
    }

    /// <summary>Path of the generated shader for a mode, or null if none exists.</summary>
    public static string? GeneratedFileFor(string mode)
    {
        // The name is used as given, so the caller must pass the sanitized, registered name for
        // the path to match.
        string path = Path.Combine(GenDir, $"custom_{mode}.hlsl");
        if (!File.Exists(path)) return null;
        return path;
    }

    /// <summary>
    /// Lists every definition file that still parses, sorted by path. A file counts as an example
    /// when its name starts with the example prefix; a blank prefix marks none.
    /// </summary>
    public static List<(string Name, string Path, bool IsExample, string Title, string Archetype)> ListDefs()
    {
        var list = new List<(string Name, string Path, bool IsExample, string Title, string Archetype)>();
        // Returns an empty list when the folder is absent rather than creating it.
        if (!Directory.Exists(CustomDir)) return list;
        foreach (var file in Directory.GetFiles(CustomDir, "*" + StringResource618()).OrderBy(f => f))
        {
            // Files that fail to parse give null and are left out. Names here are taken from the
            // file as written, not sanitized, and definitions with no objects are still listed.
            var def = LoadDefFile(file);
            if (def != null)
                list.Add((def.Name, file, StringResource542().Length > 0 && Path.GetFileName(file).StartsWith(StringResource542()),
                    def.Title ?? StringResource94(), def.Archetype ?? StringResource94()));
        }
        return list;
    }

    /// <summary>
    /// Uses the same case-insensitive options as Scan. A file holding only the JSON literal null
    /// also returns null, without a warning.
    /// </summary>
    public static ModeDef? LoadDefFile(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<ModeDef>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            DebugLogger.Warn($"ModeBuilder: skipping {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Checks an expression against the allowed identifiers, members,
    /// functions and characters. Returns an error message, or null if valid.</summary>
    public static string? ValidateExpr(string expr, string what, bool camera = false)
    {
        // Blank input counts as valid because the shader builders replace blank binds and camera
        // fields with defaults through BindOr and OrDefault.
        if (string.IsNullOrWhiteSpace(expr)) return null;
        // The text is scanned once, left to right. root holds the last identifier that may take a
        // member, and afterDot records that the previous significant character was a dot.
        int i = 0;
        int n = expr.Length;
        string root = StringResource94();
        bool afterDot = false;
        while (i < n)
        {
            char c = expr[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            // A dot followed by a digit starts a number, so ".5" is read as a literal and not as
            // member access.
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(expr[i + 1])))
            {
                // Consumes a whole literal, including exponents, hex letters and an f suffix. A
                // sign is consumed only right after e or E, so "1.5e-3" is one token, while "1 -
                // 3" is read as a number, an operator and a number.
                while (i < n && (char.IsDigit(expr[i]) || expr[i] == '.' || expr[i] == 'e' || expr[i] == 'E'
                       || expr[i] == 'f' || expr[i] == 'x'
                       || (expr[i] >= 'a' && expr[i] <= 'f') || (expr[i] >= 'A' && expr[i] <= 'F')
                       || ((expr[i] == '+' || expr[i] == '-') && i > 0 && (expr[i - 1] == 'e' || expr[i - 1] == 'E'))))
                    i++;
                // A number leaves no root. A later dot is then rejected unless it directly follows
                // ')'.
                root = StringResource94();
                afterDot = false;
                continue;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < n && (char.IsLetterOrDigit(expr[i]) || expr[i] == '_')) i++;
                string word = expr.Substring(start, i - start);
                // Whitespace is skipped only to peek for '('. i stays just after the word, so "sin
                // (x)" is still treated as a call.
                int k = i;
                while (k < n && char.IsWhiteSpace(expr[k])) k++;
                if (k < n && expr[k] == '(')
                {
                    if (!AllowedFunctions.Contains(word))
                        return what + StringResource543() + word + StringResource544();
                    root = StringResource94();
                    afterDot = false;
                }
                else if (afterDot)
                {
                    // After StringResource545() and a dot, the member must be a listed audio
                    // field.
                    if (root == StringResource545())
                    {
                        if (!AudioFields.Contains(word))
                            return what + StringResource546() + word + StringResource547();
                    }
                    else if (root == StringResource548() || root == StringResource549() || root == StringResource550())
                    {
                        // For these three roots, every character of the member must appear in
                        // StringResource1735(). Any other root, or a dot after ')', uses
                        // StringResource1736() below instead.
                        if (!word.All(ch => StringResource1735().Contains(ch)))
                            return $"{what}{StringResource551()}{root}{StringResource552()}{word}{StringResource553()}";
                    }
                    else if (!word.All(ch => StringResource1736().Contains(ch)))
                    {
                        return what + StringResource554() + word + StringResource555();
                    }
                    // The root is cleared after one member. In "a.b.c", the second dot finds no
                    // root and no ')' before it, so it is rejected, which allows one member level
                    // per root.
                    root = StringResource94();
                    afterDot = false;
                }
                else
                {
                    // Camera roots count only in camera mode. An accepted word becomes the root
                    // that the next dot may follow.
                    if (!AllowedRoots.Contains(word) && !(camera && CameraRoots.Contains(word)))
                        return what + StringResource551() + word + StringResource556();
                    root = word;
                    afterDot = false;
                }
            }
            else if (c == '.')
            {
                // A dot is accepted after a root or directly after ')', as in "(p).xy". With a
                // space between ')' and the dot, it fails.
                if (root.Length == 0 && (i <= 0 || expr[i - 1] != ')'))
                    return what + StringResource557();
                afterDot = true;
                i++;
            }
            else
            {
                // == and != are consumed as a pair before the forbidden-character test, which
                // would otherwise reject the single '=' or '!'. For example, "a != b" passes and
                // "a = b" fails.
                if ((c == '=' || c == '!') && i + 1 < n && expr[i + 1] == '=')
                {
                    i += 2;
                    root = StringResource94();
                    afterDot = false;
                    continue;
                }
                // These characters end validation at once. Other punctuation, such as operators,
                // parentheses and commas, passes and clears the root.
                if ("=;[]{}&|!#@\"'\\~^`".Contains(c))
                    return $"{what}{StringResource551()}{c}{StringResource558()}";
                root = StringResource94();
                afterDot = false;
                i++;
            }
        }
        return null;
    }

    /// <summary>
    /// Gathers every problem into one list instead of stopping at the first, so SaveDefFile can
    /// report them all together.
    /// </summary>
    public static List<string> ValidateDef(ModeDef def)
    {
        var errors = new List<string>();
        // A null field is skipped; only non-null expressions are tokenized.
        void Check(string? expr, string what, bool camera = false)
        {
            string? error = expr == null ? null : ValidateExpr(expr, what, camera);
            if (error != null) errors.Add(error);
        }

        if (string.IsNullOrWhiteSpace(def.Name)) errors.Add(StringResource559());
        string? archetype = def.Archetype;
        // The archetype must equal one of four values, so an archetype set to null in the JSON is
        // reported too.
        if (!(archetype == StringResource560() || archetype == StringResource561()
              || archetype == StringResource562() || archetype == StringResource563()))
            errors.Add(StringResource564() + def.Archetype + StringResource565());
        // Only built-in modes count as a clash here, so re-saving an existing custom mode under
        // its own name passes.
        if (ModeRegistry.All.Contains(def.Name))
            errors.Add(StringResource566() + def.Name + StringResource567());
        if (def.Objects.Count == 0) errors.Add(StringResource568());

        var cam = def.Camera;
        string type = cam.Type;
        if (!(type == StringResource562() || type == StringResource569() || type == StringResource570()
              || type == StringResource571() || type == StringResource572()))
            errors.Add(StringResource573() + cam.Type + StringResource574());
        // Camera fields are checked with camera set, which also admits the CameraRoots
        // identifiers.
        Check(cam.Pos, StringResource575(), true);
        Check(cam.LookAt, StringResource576(), true);
        Check(cam.Fov, StringResource577(), true);
        Check(cam.Speed, StringResource578(), true);
        Check(cam.Radius, StringResource579(), true);
        Check(cam.Height, StringResource580(), true);
        Check(cam.TargetY, StringResource581(), true);

        // Each shape and source accepted here has a branch in BuildHlsl's numeric mapping, where
        // StringResource78 and StringResource590 fall to 0. Each count keyword has a branch in
        // CountExpression, and each bind key is read by BuildHlsl through BindOr.
        string[] shapes = { StringResource78(), StringResource583(), StringResource584(),
                            StringResource585(), StringResource586(), StringResource587() };
        string[] sources = { StringResource590(), StringResource591(), StringResource592(),
                             StringResource593(), StringResource594(), StringResource550() };
        string[] countKeywords = { StringResource590(), StringResource596(), StringResource591(), StringResource597(),
                                   StringResource598(), StringResource599(), StringResource600(), StringResource601() };
        string[] bindKeys = { StringResource603(), StringResource604(), StringResource605(), StringResource606(),
                              StringResource607(), StringResource608(), StringResource609(), StringResource610(),
                              StringResource611(), StringResource612(), StringResource613() };

        // Objects are labelled by their index. The center object, when present, is appended with
        // its own label, so its shape, source and binds get the same checks.
        var targets = def.Objects
            .Select((o, i) => (o, $"{StringResource1737()}{i}{StringResource422()}"))
            .Concat(def.Center == null
                ? Array.Empty<(ObjectDef, string)>()
                : new[] { (def.Center, StringResource582()) });
        foreach (var (obj, label) in targets)
        {
            if (!shapes.Contains(obj.Shape))
                errors.Add(label + StringResource588() + obj.Shape + StringResource589());
            if (!sources.Contains(obj.Source))
                errors.Add(label + StringResource595() + obj.Source + StringResource589());
            // Integers and keywords, with keywords matched case-insensitively, skip expression
            // checks. Anything else is validated because CountExpression pastes it into the shader
            // as written.
            if (!string.IsNullOrWhiteSpace(obj.CountExpr) && !int.TryParse(obj.CountExpr, out _)
                && !countKeywords.Contains(obj.CountExpr.ToLowerInvariant()))
                Check(obj.CountExpr, label + StringResource602());
            // Unknown keys are reported without further checks; known keys have their values
            // validated under a label that includes the key.
            foreach (var (key, value) in obj.Bind)
            {
                if (!bindKeys.Contains(key))
                    errors.Add(label + StringResource614() + key + StringResource589());
                else
                    Check(value, label + StringResource552() + key);
            }
        }
        return errors;
    }

    /// <summary>Validates and writes a mode's JSON file and generated shader,
    /// registers it, and returns the shader path.</summary>
    public static string SaveDefFile(ModeDef def)
    {
        // A blank name throws before sanitizing. Sanitizing then happens before validation, so
        // validation and the file names both see the sanitized name.
        if (string.IsNullOrWhiteSpace(def.Name)) throw new ArgumentException(StringResource615());
        def.Name = SanitizeFileName(def.Name);
        // Any validation error aborts before a folder or file is touched, and all errors are
        // joined into one exception message.
        var errors = ValidateDef(def);
        if (errors.Count > 0)
            throw new InvalidOperationException(StringResource616() + string.Join(StringResource617(), errors));
        Directory.CreateDirectory(CustomDir);
        Directory.CreateDirectory(GenDir);
        // Refuses to save when another file declares the same name under a different file name, so
        // one mode name maps to one JSON file. Overwriting the file <name> plus
        // StringResource618() is allowed.
        foreach (var entry in ListDefs())
        {
            if (entry.Name == def.Name && Path.GetFileName(entry.Path) != def.Name + StringResource618())
                throw new InvalidOperationException(StringResource566() + def.Name + StringResource619() + Path.GetFileName(entry.Path));
        }
        string jsonPath = Path.Combine(CustomDir, def.Name + StringResource618());
        // Properties keep their C# casing; LoadDefFile and Scan read them back case-insensitively.
        string json = JsonSerializer.Serialize(def, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(jsonPath, json);
        string hlsl = BuildHlsl(def);
        string genPath = Path.Combine(GenDir, $"custom_{def.Name}.hlsl");
        File.WriteAllText(genPath, hlsl);
        // Re-saving an already registered mode rewrites its files without adding the name a second
        // time.
        if (!ModeRegistry.Custom.Contains(def.Name) && !ModeRegistry.All.Contains(def.Name))
            ModeRegistry.Custom.Add(def.Name);
        // A blank title leaves any earlier Titles entry for this name in place.
        if (!string.IsNullOrWhiteSpace(def.Title)) Titles[def.Name] = def.Title!;
        DebugLogger.Info($"{StringResource620()}{def.Name}{StringResource539()}{genPath}" +
            $"{StringResource444()}{hlsl.Length}{StringResource621()}");
        return genPath;
    }

    public static void DeleteDefFile(string name)
    {
        // When no definition matches, FirstOrDefault yields the default tuple, with IsExample
        // false and Path null. The method then goes on to delete just the shader.
        var entry = ListDefs().FirstOrDefault(d => d.Name == SanitizeFileName(name));
        // Example files are refused before any file is deleted.
        if (entry.IsExample) throw new InvalidOperationException(StringResource622());
        if (entry.Path != null && File.Exists(entry.Path)) File.Delete(entry.Path);
        // The shader is deleted even when no JSON file was found.
        string genPath = Path.Combine(GenDir, $"custom_{SanitizeFileName(name)}.hlsl");
        if (File.Exists(genPath)) File.Delete(genPath);
        // A scan or save registered the mode with its title; with its shader gone it goes too.
        ModeRegistry.Custom.Remove(name);
        Titles.Remove(name);
    }

    /// <summary>
    /// Lowercases the name and turns each character that is not a letter or digit into '_', keeping
    /// the length. For example, "Neon Tunnel-2" becomes "neon_tunnel_2". char.IsLetterOrDigit also
    /// accepts non-ASCII letters.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (char c in name.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        return sb.ToString();
    }

    /// <summary>Removes an outdated example file and writes the starter
    /// examples wherever they are missing or differ.</summary>
    private static void SeedExamples()
    {
        // The file is deleted only when its content holds StringResource624(), so a user's file
        // with the same name but other content is kept.
        string outdated = Path.Combine(CustomDir, StringResource623());
        if (File.Exists(outdated) && File.ReadAllText(outdated).Contains(StringResource624()))
            File.Delete(outdated);
        // Each example is passed as a file name and its full JSON text.
        Seed(StringResource625(), StringResource626());
        Seed(StringResource627(), StringResource628());
        Seed(StringResource629(), StringResource630());
        Seed(StringResource631(), StringResource632());
    }

    private static void Seed(string file, string json)
    {
        // An example whose file name the string table does not hold has no file to be written to.
        if (file.Length == 0) return;
        // Any content that differs is overwritten, so edits made to an example file are replaced
        // on every scan.
        var dst = Path.Combine(CustomDir, file);
        if (!File.Exists(dst) || File.ReadAllText(dst) != json)
            File.WriteAllText(dst, json);
    }

    private static string BindOr(Dictionary<string, string> bind, string key, string fallback)
    {
        // A missing key and a blank value both give the fallback, so an empty bind in the JSON
        // never leaves an empty slot in the shader.
        if (!bind.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return fallback;
        return value;
    }

    private static string OrDefault(string? value, string fallback)
    {
        // Whitespace-only values count as missing, the same rule BindOr applies to binds.
        if (!string.IsNullOrWhiteSpace(value)) return value;
        return fallback;
    }

    private static string CountExpression(ObjectDef obj)
    {
        // The text is trimmed first, so a whitespace-only CountExpr falls back to the integer
        // Count, which defaults to 4.
        string expr = obj.CountExpr.Trim();
        if (string.IsNullOrEmpty(expr)) return obj.Count.ToString();
        string key = expr.ToLowerInvariant();
        // Keywords are matched case-insensitively, and the two pairs checked together give the
        // same HLSL. For example, StringResource590() and StringResource596() both give
        // StringResource633().
        if (key == StringResource590() || key == StringResource596()) return StringResource633();
        if (key == StringResource591() || key == StringResource597()) return StringResource634();
        if (key == StringResource599()) return StringResource635();
        if (key == StringResource600()) return StringResource636();
        if (key == StringResource601()) return StringResource637();
        if (key == StringResource598()) return StringResource638();
        // Anything that is not a keyword is returned trimmed and pasted as written; ValidateDef's
        // expression check covers this case.
        return expr;
    }

    private static string BuildHlsl(ModeDef def)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{StringResource639()}{def.Name}{StringResource640()}");
        sb.AppendLine($"{StringResource641()}{def.Title}");
        sb.AppendLine(StringResource642());
        // The slot budget is written into the header so the shader text shares the same limit the
        // loop below divides.
        sb.AppendLine($"{StringResource643()}{MaxObjectSlots}");
        sb.AppendLine(StringResource644());
        sb.AppendLine(StringResource645());
        sb.AppendLine(StringResource646());
        // This header line is added only for archetype StringResource562(), the one that also gets
        // the center block and the center-based default positions.
        if (def.Archetype == StringResource562()) sb.AppendLine(StringResource647());
        sb.AppendLine(StringResource648());
        sb.AppendLine(StringResource649());
        sb.AppendLine(StringResource650());
        sb.AppendLine(StringResource651());

        // used counts the slots given to earlier objects and becomes the base offset written into
        // each object's block.
        int used = 0;
        for (int i = 0; i < def.Objects.Count; i++)
        {
            var obj = def.Objects[i];
            int remaining = def.Objects.Count - i;
            // The slots still free are split evenly among the objects still left, so any remainder
            // goes to the last ones. For example, with three objects: 10/3 = 3, then (10-3)/2 = 3,
            // then (10-6)/1 = 4, totalling 10. The floor of one gives every object at least one
            // slot.
            int slots = Math.Max(1, (MaxObjectSlots - used) / remaining);
            string count = CountExpression(obj);
            // Sources map to the indices 0 to 5. The default source, and any value not listed,
            // gives 0, which also selects the alternative fallbacks below.
            int source = obj.Source == StringResource591() ? 1
                : obj.Source == StringResource592() ? 2
                : obj.Source == StringResource593() ? 3
                : obj.Source == StringResource594() ? 4
                : obj.Source == StringResource550() ? 5
                : 0;
            // The shape index is emitted into the shader as a number. StringResource78() and any
            // unknown shape give 0.
            float shape = obj.Shape == StringResource583() ? 1
                : obj.Shape == StringResource584() ? 2
                : obj.Shape == StringResource585() ? 3
                : obj.Shape == StringResource586() ? 4
                : obj.Shape == StringResource587() ? 5
                : 0;
            // For archetype StringResource562(), the default position is assembled from three
            // binds, each with its own fallback; other archetypes use StringResource652(). A bind
            // under StringResource603() replaces either one.
            string defaultPos = def.Archetype == StringResource562()
                ? $"{StringResource653()}{BindOr(obj.Bind, StringResource612(), StringResource654())}{StringResource655()}" +
                  $"{BindOr(obj.Bind, StringResource607(), source == 0 ? StringResource657() : StringResource656())}{StringResource193()}" +
                  $"{BindOr(obj.Bind, StringResource613(), StringResource658())}{StringResource12()}"
                : StringResource652();
            string pos = BindOr(obj.Bind, StringResource603(), defaultPos);

            sb.AppendLine($"{StringResource659()}{i}{StringResource46()}{obj.Shape}{StringResource660()}{obj.Source}{StringResource444()}{count}{StringResource12()}");
            sb.AppendLine($"{StringResource661()}{i}{StringResource662()}{source}{StringResource663()}");
            sb.AppendLine($"{StringResource664()}{count}{StringResource665()}{slots}{StringResource666()}");
            sb.AppendLine(StringResource667());
            sb.AppendLine(StringResource668());
            sb.AppendLine($"{StringResource669()}{used}{StringResource670()}");
            // Source 0 gets one extra line, and each bind below picks its second fallback in that
            // case.
            if (source == 0) sb.AppendLine(StringResource671());
            sb.AppendLine($"{StringResource672()}{pos}{StringResource663()}");
            sb.AppendLine($"{StringResource673()}{BindOr(obj.Bind, StringResource606(), source == 0 ? StringResource675() : StringResource674())}{StringResource663()}");
            sb.AppendLine($"{StringResource676()}{BindOr(obj.Bind, StringResource609(), source == 0 ? StringResource678() : StringResource677())}{StringResource663()}");
            sb.AppendLine($"{StringResource679()}{BindOr(obj.Bind, StringResource610(), source == 0 ? StringResource681() : StringResource680())}{StringResource663()}");
            sb.AppendLine($"{StringResource682()}{BindOr(obj.Bind, StringResource608(), source == 0 ? StringResource684() : StringResource683())}{StringResource663()}");
            sb.AppendLine($"{StringResource685()}{BindOr(obj.Bind, StringResource611(), source == 0 ? StringResource687() : StringResource686())}{StringResource663()}");
            sb.AppendLine($"{StringResource688()}{BindOr(obj.Bind, StringResource604(), source == 0 ? StringResource690() : StringResource689())}" +
                $"{StringResource691()}{BindOr(obj.Bind, StringResource605(), StringResource692())}{StringResource693()}");
            sb.AppendLine($"{StringResource694()}{shape}{StringResource695()}");
            sb.AppendLine(StringResource696());
            sb.AppendLine(StringResource697());
            // Advances the offset only after the block has been written, so this object's block
            // carries the offset it started at.
            used += slots;
        }

        if (def.Archetype == StringResource562())
        {
            // Without a Center object, an empty dictionary makes every center value take its
            // fallback.
            var center = def.Center?.Bind ?? new Dictionary<string, string>();
            sb.AppendLine(StringResource698());
            sb.AppendLine($"{StringResource699()}{BindOr(center, StringResource603(), StringResource700())}{StringResource663()}");
            sb.AppendLine($"{StringResource701()}{BindOr(center, StringResource606(), StringResource702())}{StringResource663()}");
            sb.AppendLine($"{StringResource703()}{BindOr(center, StringResource609(), StringResource704())}{StringResource663()}");
            sb.AppendLine($"{StringResource705()}{BindOr(center, StringResource608(), StringResource706())}{StringResource663()}");
            sb.AppendLine($"{StringResource707()}{BindOr(center, StringResource610(), StringResource680())}{StringResource663()}");
            sb.AppendLine($"{StringResource708()}{BindOr(center, StringResource604(), StringResource709())}" +
                $"{StringResource691()}{BindOr(center, StringResource605(), StringResource710())}{StringResource693()}");
        }
        sb.AppendLine(StringResource711());
        sb.AppendLine();

        string? archetype = def.Archetype;
        // A null or unlisted archetype falls to EmitStandardMain; Scan reaches this point without
        // ValidateDef having checked the archetype.
        if (archetype == StringResource561()) EmitAlternateMain(sb, def);
        else if (archetype == StringResource562()) EmitCenteredMain(sb, def);
        else if (archetype == StringResource563()) EmitPlainMain(sb, def);
        else EmitStandardMain(sb, def);
        return sb.ToString();
    }

    /// <summary>
    /// Each flag adds a declaration and wraps the base SDF expression. Wrapping goes center, then
    /// center-extra, then alternate, so the alternate wrap is outermost. With center and
    /// center-extra set, the result is 717 + 717 + 716 + 718 + 719, in StringResource numbers.
    /// </summary>
    private static void EmitSceneFunctions(StringBuilder sb, bool withCenter, bool withAlternate, bool withCenterExtra, bool withFloor)
    {
        sb.AppendLine(StringResource712());
        if (withCenter) sb.AppendLine(StringResource713());
        if (withAlternate) sb.AppendLine(StringResource714());
        if (withCenterExtra) sb.AppendLine(StringResource715());
        string sdf = StringResource716();
        if (withCenter) sdf = StringResource717() + sdf + StringResource718();
        if (withCenterExtra) sdf = StringResource717() + sdf + StringResource719();
        if (withAlternate) sdf = StringResource717() + sdf + StringResource720();
        sb.AppendLine(StringResource721());
        sb.AppendLine($"{StringResource722()}{sdf}{StringResource723()}");
        sb.AppendLine(StringResource724());
        sb.AppendLine(StringResource725());
        // The same flags add matching branches to the material section, and the floor line is
        // added only when withFloor is true.
        if (withCenter) sb.AppendLine(StringResource726());
        if (withCenterExtra) sb.AppendLine(StringResource727());
        if (withAlternate) sb.AppendLine(StringResource728());
        if (withFloor) sb.AppendLine(StringResource729());
        sb.AppendLine(StringResource730());
    }

    /// <summary>
    /// Each camera type writes position and look-at lines; a user Pos or LookAt replaces the whole
    /// default expression. Height and TargetY are pasted raw into the defaults, while Speed, Radius
    /// and Fov pass through OrDefault.
    /// </summary>
    private static void EmitCamera(StringBuilder sb, ModeDef def)
    {
        var cam = def.Camera;
        string fov = OrDefault(cam.Fov, StringResource731());
        string type = cam.Type;
        if (type == StringResource570())
        {
            sb.AppendLine($"{StringResource732()}{OrDefault(cam.Pos, StringResource733())}{StringResource663()}");
            sb.AppendLine($"{StringResource734()}{OrDefault(cam.LookAt, StringResource735())}{StringResource663()}");
        }
        else if (type == StringResource571())
        {
            sb.AppendLine($"{StringResource736()}{OrDefault(cam.Speed, StringResource737())}{StringResource738()}");
            sb.AppendLine($"{StringResource732()}{OrDefault(cam.Pos, StringResource739() + cam.Height + StringResource740())}{StringResource663()}");
            sb.AppendLine($"{StringResource734()}{OrDefault(cam.LookAt, StringResource741())}{StringResource663()}");
        }
        else if (type == StringResource572())
        {
            sb.AppendLine($"{StringResource732()}{OrDefault(cam.Pos, StringResource742())}{StringResource663()}");
            sb.AppendLine($"{StringResource734()}{OrDefault(cam.LookAt, StringResource743())}{StringResource663()}");
        }
        else if (type == StringResource569())
        {
            // Radius defaults inside this position expression, and it is the same default the
            // orbit branch below uses.
            string defaultPos = $"{StringResource744()}{cam.Height}{StringResource745()}{OrDefault(cam.Radius, StringResource1733())}{StringResource746()}";
            sb.AppendLine($"{StringResource732()}{OrDefault(cam.Pos, defaultPos)}{StringResource663()}");
            sb.AppendLine($"{StringResource734()}{OrDefault(cam.LookAt, StringResource744() + cam.TargetY + StringResource747())}{StringResource663()}");
        }
        else
        {
            // An empty Speed or Radius falls back to the camera's default, so the shader never gets
            // an empty slot.
            sb.AppendLine($"{StringResource748()}{OrDefault(cam.Speed, StringResource1732())}{StringResource738()}");
            // The default camera type, StringResource562(), has no branch of its own and takes
            // this one, as does any unlisted type. It is the only branch that writes a separate
            // radius line.
            sb.AppendLine($"{StringResource749()}{OrDefault(cam.Radius, StringResource1733())}{StringResource663()}");
            sb.AppendLine($"{StringResource732()}{OrDefault(cam.Pos, StringResource750() + cam.Height + StringResource751())}{StringResource663()}");
            sb.AppendLine($"{StringResource734()}{OrDefault(cam.LookAt, StringResource744() + cam.TargetY + StringResource747())}{StringResource663()}");
        }
        // The field-of-view line is written last for every camera type.
        sb.AppendLine($"{StringResource752()}{fov}{StringResource666()}");
    }

    private static void EmitStandardMain(StringBuilder sb, ModeDef def)
    {
        // The standard archetype is the only one whose floor follows def.Floor. The call order is
        // the same across the emitters: scene functions, then the opening line, then the camera,
        // then the body.
        EmitSceneFunctions(sb, false, false, false, def.Floor);
        sb.AppendLine(StringResource753());
        EmitCamera(sb, def);
        sb.AppendLine(StringResource754());
        sb.AppendLine(StringResource755());
        sb.AppendLine(StringResource756());
        sb.AppendLine(StringResource757());
    }

    private static void EmitAlternateMain(StringBuilder sb, ModeDef def)
    {
        // The alternate archetype never gets a floor, whatever def.Floor holds.
        EmitSceneFunctions(sb, false, true, false, false);
        sb.AppendLine(StringResource753());
        EmitCamera(sb, def);
        sb.AppendLine(StringResource758());
        sb.AppendLine(StringResource755());
        sb.AppendLine(StringResource759());
        sb.AppendLine(StringResource757());
    }

    private static void EmitCenteredMain(StringBuilder sb, ModeDef def)
    {
        // The centered archetype enables both center flags, matching the center block that
        // BuildHlsl writes for it.
        EmitSceneFunctions(sb, true, false, true, false);
        sb.AppendLine(StringResource753());
        EmitCamera(sb, def);
        sb.AppendLine(StringResource754());
        sb.AppendLine(StringResource755());
        sb.AppendLine(StringResource760());
        sb.AppendLine(StringResource757());
    }

    private static void EmitPlainMain(StringBuilder sb, ModeDef def)
    {
        // The plain archetype emits no scene functions, only the opening line, the camera and its
        // own body lines.
        sb.AppendLine(StringResource753());
        EmitCamera(sb, def);
        sb.AppendLine(StringResource754());
        sb.AppendLine(StringResource761());
        sb.AppendLine(StringResource762());
        sb.AppendLine(StringResource757());
    }

    /// <summary>
    /// One object in a definition; BuildHlsl turns each one into a block of shader lines under the
    /// slot budget.
    /// </summary>
    public sealed class ObjectDef
    {
        public string Shape { get; set; } = StringResource78();
        /// <summary>
        /// Used only when CountExpr is blank or whitespace.
        /// </summary>
        public int Count { get; set; } = 4;
        public string CountExpr { get; set; } = StringResource94();
        public string Source { get; set; } = StringResource590();
        /// <summary>
        /// Keys must be from ValidateDef's bind list; a missing or blank value takes BuildHlsl's
        /// fallback.
        /// </summary>
        public Dictionary<string, string> Bind { get; set; } = new();
    }

    /// <summary>
    /// Camera settings as strings, so each value can be an expression checked with camera roots
    /// allowed.
    /// </summary>
    public sealed class CameraDef
    {
        public string Type { get; set; } = StringResource562();
        public string Speed { get; set; } = StringResource1732();
        public string Radius { get; set; } = StringResource1733();
        public string Height { get; set; } = StringResource737();
        public string TargetY { get; set; } = StringResource1734();
        public string? Pos { get; set; } = StringResource94();
        public string? LookAt { get; set; } = StringResource94();
        /// <summary>
        /// Empty Pos and LookAt values fall back to the per-type defaults in EmitCamera.
        /// </summary>
        public string? Fov { get; set; } = StringResource731();
    }

    /// <summary>
    /// Root of a definition file; Name becomes both the file name and the registry key after
    /// sanitizing.
    /// </summary>
    public sealed class ModeDef
    {
        public string Name { get; set; } = StringResource94();
        public string? Title { get; set; } = StringResource94();
        public string? Archetype { get; set; } = StringResource560();
        public CameraDef Camera { get; set; } = new();
        public bool Floor { get; set; } = true;
        /// <summary>
        /// Read by BuildHlsl only for archetype StringResource562(), but validated whenever it is
        /// present.
        /// </summary>
        public ObjectDef? Center { get; set; }
        /// <summary>
        /// At least one object is required by both Scan and ValidateDef.
        /// </summary>
        public List<ObjectDef> Objects { get; set; } = new();
    }
}
