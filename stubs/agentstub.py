# Shared answer engine of the local stand-ins for the agent CLIs (stubs/claude, stubs/codex,
# stubs/grok). The real CLIs can't be had here. Each stand-in reads the prompt the sidecar
# builds, tells its kind by the literal markers the sidecar's prompt builders put in it, and
# answers in the form that step's parser reads. Builder-type steps really write a file in the
# working directory; no step uses the network.
import json
import os
import re
import subprocess
import sys
import uuid

sys.stdout.reconfigure(encoding="utf-8")
CONFLICT = re.compile(r"^(<{7}|={7}|>{7})(\s|$)")
FILE_TOKEN = re.compile(r"[`'\"(]?([A-Za-z0-9_][A-Za-z0-9_./-]*\.[A-Za-z][A-Za-z0-9]{0,7})\b")


def read_prompt(inline=None):
    """The prompt from the argument when one was passed, else all of standard input."""
    data = "" if sys.stdin is None or sys.stdin.isatty() else sys.stdin.buffer.read().decode("utf-8", "replace")
    return inline if inline is not None else data


def emit(obj):
    sys.stdout.write(json.dumps(obj, ensure_ascii=False) + "\n")
    sys.stdout.flush()


def new_id():
    return str(uuid.uuid4())


def usage_of(prompt, text):
    return max(1, len(prompt) // 4), max(1, len(text) // 4)


def cost_of(inp, out):
    return round((inp * 3 + out * 15) / 1_000_000, 6)


# ── prompt reading ──────────────────────────────────────────────────────────

def cut(text, start, ends, frm=0):
    """The text after `start` (searched from `frm`) up to the first of `ends`; "" if absent."""
    i = text.find(start, frm)
    if i < 0:
        return ""
    i += len(start)
    j = len(text)
    for e in ends:
        k = text.find(e, i)
        if 0 <= k < j:
            j = k
    return text[i:j].strip()


def title_and_brief(block):
    lines = block.strip().split("\n")
    return lines[0].strip(), "\n".join(lines[1:]).strip()


def first_sentence(text, limit=160):
    t = " ".join((text or "").split())
    m = re.match(r"(.+?[.!?])(\s|$)", t)
    s = m.group(1) if m else t
    return s if len(s) <= limit else s[:limit].rstrip() + "…"


def words(text, n):
    w = [t.strip(",;:!?\"'()[]`*…").rstrip(".") for t in (text or "").split()]
    return " ".join([t for t in w if t][:n])


def named_file(text):
    """A relative file the text names (e.g. "Create a file GREETING.md …"), else None."""
    for m in FILE_TOKEN.finditer(text or ""):
        p = m.group(1).rstrip(".")
        start = m.start(1)
        if start > 0 and text[start - 1] in "/~\\":
            continue  # part of an absolute or home path
        if "://" in text[max(0, start - 10):start + len(p) + 3] or p.startswith("www."):
            continue
        if ".." in p.split("/") or p.startswith("/") or re.match(r"^(e\.g|i\.e|etc|vs)$", p, re.I):
            continue
        if re.match(r"^v?\d+(\.\d+)+$", p):
            continue
        return p
    return None


# ── working tree ────────────────────────────────────────────────────────────

COMMENT = {
    "#": {".py", ".sh", ".rb", ".yml", ".yaml", ".toml", ".cfg", ".ini", ".r", ".pl", ".ps1", ".conf", ".env"},
    "//": {".cs", ".js", ".ts", ".jsx", ".tsx", ".java", ".c", ".cc", ".cpp", ".h", ".hpp", ".go", ".rs",
           ".swift", ".kt", ".scala", ".dart", ".php"},
    "--": {".sql", ".lua", ".hs"},
}


def line_for(path, text):
    ext = os.path.splitext(path)[1].lower()
    if ext in (".html", ".htm", ".xml", ".csproj", ".props", ".targets", ".svg", ".xaml"):
        return f"<!-- {text} -->"
    if ext in (".css", ".scss", ".less"):
        return f"/* {text} */"
    for prefix, exts in COMMENT.items():
        if ext in exts:
            return f"{prefix} {text}"
    return text


def write_change(cwd, rel, brief):
    """Create `rel` in cwd, or append a `revision N` line when it exists, so every pass yields a diff."""
    path = os.path.join(cwd, rel)
    ext = os.path.splitext(rel)[1].lower()
    if os.path.isfile(path):
        if ext == ".json":
            return None  # no place for a line in JSON; the caller falls back
        with open(path, encoding="utf-8", errors="replace") as f:
            old = f.read()
        n = len(re.findall(r"revision \d+", old)) + 2
        with open(path, "a", encoding="utf-8") as f:
            f.write(("" if old.endswith("\n") or old == "" else "\n") + line_for(rel, f"revision {n}") + "\n")
        return rel
    os.makedirs(os.path.dirname(path) or cwd, exist_ok=True)
    summary = "Written for: " + (first_sentence(brief) or "the task at hand.")
    if ext == ".json":
        body = json.dumps({"note": summary}, indent=2) + "\n"
    elif ext in ("", ".md", ".markdown", ".txt", ".rst"):
        stem = os.path.splitext(os.path.basename(rel))[0].replace("-", " ").replace("_", " ")
        body = f"# {stem.title() if stem.isupper() else stem}\n\n{summary}\n" if ext in (".md", ".markdown") else summary + "\n"
    else:
        body = line_for(rel, summary) + "\n"
    with open(path, "w", encoding="utf-8") as f:
        f.write(body)
    return rel


def make_change(cwd, named, brief):
    rel = None
    if named:
        rel = write_change(cwd, named, brief)
    if rel is None:
        rel = write_change(cwd, f"vellera-stub/{os.path.basename(os.path.abspath(cwd)) or 'work'}.md", brief)
    return rel


def strip_conflicts(cwd, files):
    fixed = []
    for rel in files:
        path = os.path.join(cwd, rel)
        if not os.path.isfile(path):
            continue
        with open(path, encoding="utf-8", errors="replace") as f:
            lines = f.read().split("\n")
        kept = [l for l in lines if not CONFLICT.match(l)]
        if len(kept) != len(lines):
            with open(path, "w", encoding="utf-8") as f:
                f.write("\n".join(kept))
            fixed.append(rel)
    return fixed


def git(cwd, *args):
    try:
        r = subprocess.run(["git", *args], cwd=cwd, capture_output=True, encoding="utf-8", errors="replace", timeout=60)
        return r.stdout if r.returncode == 0 else ""
    except Exception:
        return ""


def tree_files(cwd, limit=2000):
    listed = git(cwd, "ls-files", "--cached", "--others", "--exclude-standard")
    if listed:
        return [p for p in listed.split("\n") if p][:limit]
    out = []
    for root, dirs, files in os.walk(cwd):
        dirs[:] = [d for d in dirs if not d.startswith(".")]
        for name in files:
            out.append(os.path.relpath(os.path.join(root, name), cwd))
            if len(out) >= limit:
                return out
    return out


def files_with_markers(cwd):
    hits = []
    for rel in tree_files(cwd):
        path = os.path.join(cwd, rel)
        try:
            if os.path.getsize(path) > 1_000_000:
                continue
            with open(path, encoding="utf-8", errors="replace") as f:
                if any(CONFLICT.match(l) for l in f):
                    hits.append(rel)
        except OSError:
            pass
    return hits


def diff_files(diff):
    return re.findall(r"^diff --git a/\S+ b/(\S+)", diff or "", re.M)


def envelope(summary, confidence, files, blockers=(), tests=()):
    return "\n\n```json\n" + json.dumps({
        "resultSummary": summary, "confidence": confidence, "artifacts": [], "blockers": list(blockers),
        "filesTouched": list(files), "reviewNotes": [], "testResults": list(tests)}, ensure_ascii=False) + "\n```"


# ── the answers, one per kind of prompt ─────────────────────────────────────

class Answer:
    def __init__(self, text, files=(), notes=(), tools=()):
        self.text = text
        self.files = list(files)        # paths written in cwd
        self.notes = list(notes)        # narration lines for the stream
        self.tools = list(tools)        # (tool name, input dict) pairs for the stream


def director_decision(prompt):
    start = prompt.find("# CURRENT MISSION STATE")
    digest = {}
    if start >= 0:
        try:
            digest, _ = json.JSONDecoder().raw_decode(prompt[prompt.find("{", start):])
        except ValueError:
            digest = {}
    mission = digest.get("mission") or {}
    tasks = digest.get("tasks") or {}
    roster = digest.get("roster") or []
    active, pending = tasks.get("active") or [], tasks.get("pending") or []
    completed, blocked = tasks.get("completed") or [], tasks.get("blocked") or []

    def agent(role, status="available"):
        return next((a for a in roster if (a.get("role") or "").lower() == role
                     and (status is None or (a.get("status") or "").lower() == status)), None)

    def decide(type_, reason, **kw):
        d = {"type": type_, "missionId": mission.get("id"), "taskId": None, "targetRole": None,
             "targetAgentId": None, "reason": reason, "title": None, "expectedOutput": None, "userMessage": None}
        d.update(kw)
        return d

    if blocked:
        t = blocked[0]
        ask = (t.get("blockers") or [None])[0] or f"What should I do about the blocked task \"{t.get('title')}\"?"
        return decide("ask_user", f"\"{t.get('title')}\" is blocked — I need your call.", userMessage=ask)
    for t in active:
        if t.get("status") in ("needs_review", "needs_test") and t.get("blockers"):
            gate = "test failure" if t["status"] == "needs_test" else "review feedback"
            builder = agent("builder")
            if (t.get("reworkCount") or 0) >= 2:
                return decide("finalize", f"\"{t.get('title')}\" has had two fix rounds — handing it to you with the open point flagged.",
                              userMessage=f"Done with one open point after two fix rounds: {'; '.join(t['blockers'])}")
            if builder:
                return decide("rework", f"Sending the {gate} on \"{t.get('title')}\" back to {builder.get('name')} for a targeted fix.",
                              taskId=t.get("taskId"), targetRole="builder", targetAgentId=builder.get("agentId"),
                              title=t.get("title"), expectedOutput="; ".join(t["blockers"]))
    for status, role, kind, why in (("needs_review", "reviewer", "review", "Build is done — sending it to review."),
                                    ("needs_test", "tester", "test", "Review passed — verifying with the tester.")):
        t = next((x for x in active if x.get("status") == status and not x.get("blockers")), None)
        if t and (agent(role) or not agent(role, None)):
            a = agent(role)
            return decide(kind, why, taskId=t.get("taskId"), targetRole=role, targetAgentId=a.get("agentId") if a else None)
    done = {t.get("taskId") for t in completed}
    for t in pending:
        if (t.get("independent") or all(d in done for d in t.get("dependsOn") or [])) and not t.get("blockedBy"):
            a = agent(t.get("role") or "builder")
            if a:
                return decide("assign", f"{t.get('title')} is unblocked and {a.get('name')} is free.", taskId=t.get("taskId"),
                              targetRole=t.get("role"), targetAgentId=a.get("agentId"), title=t.get("title"),
                              expectedOutput=t.get("title"))
    objective = mission.get("objective") or mission.get("title") or ""
    if not (active or pending or completed):
        if not any((a.get("type") or "").lower() == "plan" for a in digest.get("artifacts") or []):
            return decide("plan", f"Laying out the approach for \"{mission.get('title')}\": build it, review it, test it.",
                          expectedOutput=f"1. Builder: {first_sentence(objective)}\n2. Reviewer checks the diff.\n3. Tester verifies it.")
        builder = agent("builder") or agent("builder", None)
        return decide("assign", f"Plan's set — putting {builder.get('name') if builder else 'a Builder'} on it.",
                      taskId="t1", targetRole="builder", targetAgentId=builder.get("agentId") if builder else None,
                      title=words(mission.get("title") or objective, 6) or "Build the change", expectedOutput=objective)
    if any(t.get("status") in ("assigned", "running", "reviewing", "testing") for t in active) or active or pending:
        return decide("wait", "Work is running — waiting on results before deciding more.")
    return decide("finalize", "Everything is built, reviewed and tested — ready for your merge call.",
                  userMessage=f"\"{mission.get('title')}\" is complete and verified — ready to merge.")


def intake(prompt):
    msg = cut(prompt, "Operator's latest message:\n\"\"\"\n", ["\n\"\"\"\n\nRespond with ONLY"])
    low = msg.lower().strip()
    if re.match(r"^(hi|hello|hey|thanks|thank you|thx|ok|okay|cool|great|nice)\b[\s!.]*$", low) or (
            low.endswith("?") and re.match(r"^(what|why|how|who|when|where|which|is|are|does|do)\b", low)):
        reply = "Happy to help — tell me what to change and I'll start a mission." if not low.endswith("?") else \
            "Good question — I can answer that from the repository, or start a mission if you want it changed."
        return json.dumps({"intent": "chat", "reply": reply, "missions": []}, ensure_ascii=False)
    items = [m.group(1).strip() for m in re.finditer(r"(?m)^\s*(?:[-*]|\d+[.)])\s+(.+)$", msg)]
    parts = items if len(items) >= 2 else [msg]
    missions = []
    for p in parts[:6]:
        heavy = len(p) > 300 or re.search(r"\b(refactor|migrat|security|across|every|rewrite)\w*", p, re.I)
        missions.append({"title": words(p.split("\n")[0], 8) or "New mission", "brief": p,
                         "crew": "full" if heavy else "light"})
    reply = "On it — spinning up a mission." if len(missions) == 1 else f"On it — spinning up {len(missions)} missions."
    return json.dumps({"intent": "work", "reply": reply, "missions": missions}, ensure_ascii=False)


def commit_message(prompt):
    patch = prompt.split("The uncommitted change:\n", 1)[-1]
    changes = []
    for block in re.split(r"(?m)^(?=diff --git )", patch):
        m = re.match(r"diff --git a/(\S+) b/(\S+)", block)
        if not m:
            continue
        verb = "add" if "\nnew file mode" in block else "remove" if "\ndeleted file mode" in block else "update"
        changes.append((verb, m.group(2)))
    if not changes:
        return "chore: update working tree"
    docs = all(p.lower().endswith((".md", ".txt", ".rst")) for _, p in changes)
    verbs = {v for v, _ in changes}
    kind = "docs" if docs else "feat" if verbs == {"add"} else "chore"
    verb = verbs.pop() if len(verbs) == 1 else "update"
    subject = f"{kind}: {verb} {changes[0][1]}" if len(changes) == 1 else f"{kind}: {verb} {len(changes)} files"
    subject = subject if len(subject) <= 72 else subject[:71] + "…"
    body = "" if len(changes) == 1 else "\n\n" + "\n".join(f"- {v} {p}" for v, p in changes[:4])
    return subject + body


def factory(kind, prompt, cwd):
    spec = cut(prompt, "SPEC #", ["\nPLAN:", "\nVALIDATOR FINDINGS:", "\nHOLDOUT SCENARIOS", "\nDecide:"])
    title, brief = title_and_brief(spec.split(":", 1)[1] if ":" in spec else spec)
    if kind == "triage":
        text = f"{title} {brief}".lower()
        prio = 1 if re.search(r"\b(urgent|critical|security|crash|broken|outage)\b", text) else \
            3 if re.search(r"\b(minor|typo|nice to have|cosmetic|docs?)\b", text) else 2
        return Answer(f"DECISION: accept\nPRIORITY: {prio}\nREASON: In scope and buildable as one bounded change: {title}.")
    if kind == "discovery":
        goal = cut(prompt, "OPERATOR GOAL:\n", ["\nFACTORY RULES:"])
        existing = cut(prompt, "EXISTING TASKS (do not duplicate):\n", ["\n\nReturn a single JSON object"]).lower()
        name = words(goal.split("\n")[0], 8)
        if len(name) < 4 or re.search(r"\] " + re.escape(name.lower()) + r"\s*$", existing, re.M):
            return Answer(json.dumps({"decision": "none"}))
        files = tree_files(cwd, 200)
        key = re.sub(r"[^a-z0-9]+", "-", name.lower()).strip("-")[:60]
        return Answer(json.dumps({
            "decision": "propose", "title": name,
            "brief": f"{first_sentence(goal, 600).rstrip('.!?')}. Acceptance: the change is committed on the spec branch and the gate passes.",
            "evidence": "Operator goal; repository files: " + (", ".join(files[:10]) or "(empty repository)"),
            "key": key}, ensure_ascii=False))
    target = named_file(f"{title}\n{brief}")
    if kind == "plan":
        file = target or f"vellera-stub/{os.path.basename(os.path.abspath(cwd))}.md"
        return Answer(f"Files: `{file}`\nChange: {first_sentence(brief) or title}\nVerification: run the project's gate on the branch.")
    if kind == "build":
        rel = make_change(cwd, target, brief or title)
        return Answer(f"Wrote `{rel}` for spec: {title}.", [rel], [f"Implementing the plan — editing {rel} now."],
                      [("Write", {"file_path": rel})])
    if kind == "repair":
        return Answer("Looked at the failing check output; the change in this tree does not cause it, so nothing was edited.")
    if kind == "validate":
        diff = prompt.split("DIFF (clipped):\n", 1)[-1].split("\nReply with EXACTLY this shape:", 1)[0]
        marked = [l for l in diff.split("\n") if l.startswith("+") and CONFLICT.match(l[1:])]
        scenarios = re.findall(r"(?m)^SCENARIO (\d+) — (.+)$", prompt)
        changed = diff_files(diff)
        if marked:
            return Answer("VERDICT: needs_fix\nFINDINGS:\n1. The diff adds unresolved git conflict markers; remove them.")
        found = [f"{i}. {t}: checked against the change in {', '.join(changed) or 'the diff'}." for i, t in scenarios] or \
                [f"1. The diff changes {len(changed)} file(s): {', '.join(changed) or '(none listed)'}; it matches the spec."]
        return Answer("VERDICT: approve\nFINDINGS:\n" + "\n".join(found))
    if kind == "fix":
        return Answer("Read the validator's findings; nothing in them is caused by this change, so nothing was edited.")
    return Answer("Done.")


def crew(kind, prompt, cwd, anchor):
    block = cut(prompt, "MISSION: ", ["\n\nAS YOU WORK", "\nAS YOU WORK", "\n\nRespond in skimmable", "\n\nOutput ONLY",
                                     "\n\nDIFF UNDER REVIEW:", "\n\nCREW RESULTS:", "\n\nCURRENT STATUS:", "\n\nGO WIDE",
                                     "\n\nRespond with your findings", "\n\nWhen done,"], anchor)
    title, brief = title_and_brief(block)
    wants_env = '"resultSummary"' in prompt
    if kind == "plan":
        file = named_file(block) or "the files the change needs"
        return Answer(f"## Goal\n{title}.\n\n## Tasks\n1. {first_sentence(brief) or title} — `{file}` (parallel)\n"
                      f"2. Review the diff (after #1)\n3. Test the change (after #2)\n\n## Risks\n- none\n\n"
                      f"## Done when\n- {first_sentence(brief) or title}\n- Review and tests pass.")
    if kind == "split":
        n = int(re.search(r"EXACTLY (\d+)", prompt).group(1))
        file = named_file(block)
        lanes = [f"{i}) `vellera-stub/part-{i}.md` — part {i} of {n}: {title}" for i in range(1, n + 1)]
        if file:
            lanes[0] = f"1) `{file}` — {first_sentence(brief) or title}"
        return Answer("\n".join(lanes))
    if kind == "scout":
        files = tree_files(cwd, 500)
        top = sorted({f.split("/")[0] for f in files})[:15]
        text = (f"**Where it lives** — {len(files)} tracked files; top level: {', '.join(top) or '(empty)'}.\n"
                f"**Patterns to follow** — keep to the existing layout.\n**Integration points** — none found beyond the files above.\n"
                f"**Risks / blockers** — none.\n**Suggested seams** — one builder is enough for: {title}.")
        if wants_env:
            text += envelope(f"Mapped {len(files)} files for \"{title}\"; no blockers.", 0.8, [])
        return Answer(text, notes=[f"Looking through the repository for {title.rstrip('.')} now."],
                      tools=[("Glob", {"pattern": "**/*"})])
    if kind == "builder":
        conflict = cut(prompt, "left git conflict markers in these files:\n", ["\nResolve every conflict"])
        if conflict:
            fixed = strip_conflicts(cwd, [l.strip() for l in conflict.split("\n") if l.strip()])
            text = f"Resolved the conflicts in {', '.join(fixed) or 'no file'}, keeping both sides."
            return Answer(text + (envelope(text, 0.85, fixed) if wants_env else ""), fixed,
                          [f"Reconciling the conflict markers in {', '.join(fixed)} now."], [("Edit", {"file_path": f}) for f in fixed])
        lane = cut(prompt, "touch only what part", ["\n\n"])
        target = named_file(lane.split("\n", 1)[-1]) if lane else named_file(block)
        rel = make_change(cwd, target, brief or title)
        rework = "FEEDBACK TO RESOLVE" in prompt[:anchor]
        text = f"{'Revised' if rework else 'Wrote'} `{rel}` for \"{title}\"."
        return Answer(text + (envelope(text, 0.9, [rel]) if wants_env else ""), [rel],
                      [f"Making the change in {rel} now — {title.rstrip('.')}."], [("Write", {"file_path": rel})])
    if kind == "attempt":
        block = cut(prompt, "TASK: ", ["\n\nAS YOU WORK", "\nAS YOU WORK"], anchor)
        title, brief = title_and_brief(block)
        rel = make_change(cwd, named_file(block), brief or title)
        return Answer(f"Wrote `{rel}` for \"{title}\".", [rel], [f"Making the change in {rel} now — {title.rstrip('.')}."],
                      [("Write", {"file_path": rel})])
    if kind == "reviewer":
        diff = cut(prompt, "```diff\n", ["\n```"], anchor)
        changed = diff_files(diff)
        marked = [l for l in diff.split("\n") if l.startswith("+") and CONFLICT.match(l[1:])]
        if marked:
            return Answer("The diff still carries git conflict markers.\n\nVELLERA_REVIEW: needs_changes\nRISKS: none\n"
                          "REQUIRED: remove the conflict markers")
        risk = "none" if diff.strip() else "the diff under review is empty"
        return Answer(f"Checked the change to {', '.join(changed) or 'the working tree'} against \"{title}\"; it does what was asked.\n\n"
                      f"VELLERA_REVIEW: pass\nRISKS: {risk}\nREQUIRED: none",
                      notes=[f"Reading the diff for {title.rstrip('.')} — looks focused."])
    if kind == "tester":
        files = tree_files(cwd)
        marked = files_with_markers(cwd)
        verdict = "fail" if marked else "pass"
        detail = f"conflict markers in {', '.join(marked)}" if marked else f"{len(files)} files checked, no conflict markers"
        return Answer(f"Ran a check of the working tree: {detail}.\n\nVELLERA_TEST: {verdict}",
                      notes=["Running the checks in the Builder's worktree now."], tools=[("Bash", {"command": "git status --short"})])
    if kind == "debrief":
        results = prompt.split("CREW RESULTS:\n", 1)[-1].strip()
        lines = [l.strip() for l in results.split("\n") if l.strip()][:4]
        files = sorted(set(diff_files(results) + re.findall(r"`([^`\s]+\.[A-Za-z0-9]+)`", results)))[:8]
        table = "\n".join(f"| `{f}` | changed |" for f in files)
        return Answer(f"**\"{title}\" is done and clean — ready for your merge call.**\n\n## What you asked\n- {first_sentence(brief) or title}\n\n"
                      f"## How it went\n" + "\n".join(f"- {l[:200]}" for l in lines or ["Cleared review and tests."]) + "\n\n"
                      + (f"## What shipped\n| File | Change |\n|---|---|\n{table}\n\n" if table else "")
                      + "## Your call\n- Review the diff and approve the merge when you're ready.")
    if kind == "reply":
        user = prompt.split("USER MESSAGE:\n", 1)[-1].strip()
        low = user.lower()
        if re.search(r"\b(re)?run\b.*\b(tests?|build|lint)\b|\bgit status\b|^(tests?|build|lint)\b", low):
            return Answer("On it — the Tester is running that now and I'll report back.\nVELLERA_ROUTE: direct\nVELLERA_DIRECT_ROLE: tester")
        if low.endswith("?"):
            status = cut(prompt, "CURRENT STATUS:\n", ["\n\nUSER MESSAGE:"], anchor)
            first = next((l.strip() for l in status.split("\n") if l.strip()), "the crew is on it")
            return Answer(f"Where things stand: {first[:200]}\nVELLERA_ROUTE: answer")
        return Answer(f"On it — putting the crew on \"{words(user, 10)}\" now.\nVELLERA_ROUTE: mission")
    if kind == "direct":
        request = cut(prompt, "REQUEST:\n", ["\n\nAS YOU WORK", "\nAS YOU WORK", "\n\nReport back"], anchor)
        if re.search(r"git status", request, re.I):
            st = git(cwd, "status", "--short").strip()
            return Answer(f"Ran `git status --short`: {'clean working tree' if not st else st}.")
        if re.search(r"\b(tests?|build|lint)\b", request, re.I):
            marked = files_with_markers(cwd)
            return Answer(f"Checked {len(tree_files(cwd))} files in the working tree: " +
                          (f"fail — conflict markers in {', '.join(marked)}." if marked else "pass, no conflict markers."))
        return Answer(f"Looked into it: {first_sentence(request)} — nothing here needs a code change.")
    return Answer("Done.")


FACTORY = [("triage", "You are the triage step of an autonomous software factory"),
           ("discovery", "as the discovery agent for a software factory"),
           ("plan", "You are the planning step of an autonomous software factory"),
           ("build", "You are the build step of an autonomous software factory"),
           ("repair", "check failed in this working tree. Fix ONLY"),
           ("validate", "You are the independent validator of an autonomous software factory"),
           ("fix", "You are the fix step of an autonomous software factory")]

# Checked in this order; prompts that embed other text (results, status, diffs) come first.
CREW = [("debrief", "Write a proper DEBRIEF in MARKDOWN", "Write a proper DEBRIEF"),
        ("reply", "VELLERA_ROUTE: answer | direct | mission", "You are the Director coordinating the crew"),
        ("reviewer", "VELLERA_REVIEW: pass | needs_changes | fail", "Review the Builder's change for the mission below"),
        ("direct", "Handle this quick, self-contained request from the operator DIRECTLY", "Handle this quick"),
        ("tester", "VELLERA_TEST: pass | fail", "You are the Tester. In your current working directory"),
        ("split", "carving the mission into EXACTLY ", "carving the mission into EXACTLY "),
        ("plan", "Produce a tight, concrete SPRINT PLAN", "Produce a tight, concrete SPRINT PLAN"),
        ("scout", "recon ahead of the Director's sprint plan", "recon ahead of the Director's sprint plan"),
        ("attempt", "You are an autonomous agent. Implement the mission below inside your current working directory.",
         "You are an autonomous agent. Implement the mission below"),
        ("builder", "Implement the mission below INSIDE your current working directory",
         "Implement the mission below INSIDE")]


def answer(prompt, cwd):
    """The answer to one prompt, with any file change already made in cwd."""
    head = prompt.lstrip()
    if head.startswith("Write the git commit message for the change below"):
        return Answer(commit_message(prompt))
    if head.startswith("You are the **Vellera Director**"):
        return Answer(json.dumps(director_decision(prompt), ensure_ascii=False))
    if "Operator's latest message:" in prompt and head.startswith("You are the Director of an autonomous software crew"):
        return Answer(intake(prompt))
    if head.startswith("PROJECT GUIDANCE:"):
        hits = [(prompt.find(m), k) for k, m in FACTORY if m in prompt]
        if hits:
            return factory(min(hits)[1], prompt, cwd)
    for kind, marker, anchor in CREW:
        if marker in prompt:
            return crew(kind, prompt, cwd, max(0, prompt.rfind(anchor)))
    return Answer("Done: " + first_sentence(prompt.strip().split("\n")[0] if prompt.strip() else "no request given."))
