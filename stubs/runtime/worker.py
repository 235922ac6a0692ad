#!/usr/bin/env python3
"""Stand-in for the offline engine that LocalWorker starts (speech recognition, translation and
speech synthesis models). Python 3 standard library only. Reads one JSON request per line on
stdin and writes one JSON reply per line on stdout; a bad request gets {"error": ...}.

Roles (--role): asr (ready, reset, audio -> events computed from the PCM: each voiced stretch,
found by frame energy, becomes an utterance stating its number, length and level), text (ready,
translate, tts with preset speakers) and tts (Qwen voices and clone mode; replies carry device).
Settings come from --config (runtime.json beside this file).

Start by hand: python3 -u stubs/runtime/worker.py --config stubs/runtime/runtime.json --role asr
"""
import argparse, array, base64, json, math, os, re, sys, wave

PHRASES = {
    "zh": "第{n}句，长{s}秒，音量{db}分贝。",
    "ja": "発話{n}、長さ{s}秒、音量{db}デシベル。",
    "ko": "발화 {n}, 길이 {s}초, 음량 {db}데시벨.",
    "de": "Äußerung {n}, {s} Sekunden, Pegel {db} dB.",
    "fr": "Énoncé {n}, {s} secondes, niveau {db} dB.",
    "es": "Enunciado {n}, {s} segundos, nivel {db} dB.",
    "en": "Utterance {n}, {s} seconds, level {db} dB.",
}


def short(language):
    return (language or "en").replace("_", "-").split("-")[0].lower() or "en"


def describe(n, seconds, db, language):
    return PHRASES.get(short(language), PHRASES["en"]).format(n=n, s="%.1f" % seconds, db=db)


def pattern(template):
    text = re.escape(template)
    for name, regex in (("n", r"(?P<n>\d+)"), ("s", r"(?P<s>\d+\.\d)"), ("db", r"(?P<db>-?\d+)")):
        text = text.replace(re.escape("{%s}" % name), regex)
    return re.compile("^" + text + "$")


PATTERNS = {code: pattern(template) for code, template in PHRASES.items()}


def samples(pcm):
    values = array.array("h")
    values.frombytes(pcm[: len(pcm) // 2 * 2])
    if sys.byteorder != "little":
        values.byteswap()
    return values


class Stretches:
    """Voiced stretches of 16 kHz PCM16 in 20 ms blocks, as the recognizer stand-ins find them."""

    def __init__(self, settings):
        self.threshold = settings.get("threshold", 0.01)
        self.hangover = max(1, settings.get("hangoverMs", 300) // 20)
        self.drafts = max(1, settings.get("draftMs", 200) // 20)
        self.number = 0
        self.carry = b""
        self.reset()

    def reset(self):
        self.carry, self.active = b"", False
        self.span = self.silent = self.since_draft = self.voiced = 0
        self.energy = 0.0

    def push(self, pcm):
        data, events = self.carry + pcm, []
        whole = len(data) // 640 * 640
        self.carry = data[whole:]
        for start in range(0, whole, 640):
            block = samples(data[start:start + 640])
            energy = sum((v / 32768.0) ** 2 for v in block)
            if math.sqrt(energy / 320) >= self.threshold:
                if not self.active:
                    self.active, self.number = True, self.number + 1
                    self.span = self.silent = self.since_draft = self.voiced = 0
                    self.energy = 0.0
                self.span += self.silent + 1
                self.silent = 0
                self.voiced += 1
                self.energy += energy
            elif self.active:
                self.silent += 1
                if self.silent >= self.hangover:
                    self.active = False
                    events.append(True)
                    continue
            if self.active:
                self.since_draft += 1
                if self.since_draft >= self.drafts:
                    self.since_draft = 0
                    events.append(False)
        return events

    def describe(self, language):
        rms = math.sqrt(self.energy / max(1, self.voiced * 320))
        return describe(self.number, self.span * 0.02, round(20 * math.log10(max(rms, 1e-6))), language)


def tones(text, pitch, rate):
    """One 80 ms tone per letter or digit and 80 ms of quiet for the rest; at most 60 s."""
    text = text.strip()
    if not text:
        raise ValueError("text is empty")
    step = int(min(rate * 0.08, rate * 60.0 / len(text)))
    out = array.array("h", bytes(2 * step * len(text)))
    for index, character in enumerate(text):
        if not character.isalnum():
            continue
        frequency = (180 + ord(character) % 48 * 15) * pitch
        base = index * step
        for i in range(step):
            envelope = min(1.0, min(i, step - i) / (rate * 0.005))
            out[base + i] = int(0.3 * envelope * 32767 * math.sin(2 * math.pi * frequency * i / rate))
    if sys.byteorder != "little":
        out.byteswap()
    return out.tobytes()


def reference_pitch(path, limits):
    """Pitch factor of a reference recording (WAV, 3-30 s) from its zero-crossing rate."""
    if not path or not os.path.isfile(path):
        raise ValueError("clone mode needs an existing reference recording")
    with wave.open(path, "rb") as reader:
        if reader.getsampwidth() != 2:
            raise ValueError("reference recording must be 16-bit PCM WAV")
        rate, channels, frames = reader.getframerate(), reader.getnchannels(), reader.getnframes()
        seconds = frames / float(rate)
        if not limits[0] <= seconds <= limits[1]:
            raise ValueError("reference recording must last %d-%d seconds" % tuple(limits))
        values = samples(reader.readframes(frames))[::channels]
    crossings = sum(1 for a, b in zip(values, values[1:]) if (a >= 0) != (b >= 0))
    hertz = crossings / 2.0 / seconds
    if hertz < 20:
        raise ValueError("reference recording holds no voice")
    return max(0.5, min(2.0, hertz / 200.0))


class Engine:
    def __init__(self, config, role):
        self.config, self.role = config, role
        self.rate = config.get("sampleRate", 24000)
        self.device = config.get("device", "cpu")
        self.stretches = Stretches(config.get("asr", {}))
        self.language = "en"
        text = config.get("text", {})
        self.languages = set(text.get("languages", []))
        self.speakers = text.get("speakers", [])
        self.lexicon = text.get("lexicon", {})
        tts = config.get("tts", {})
        self.voices = tts.get("voices", {})
        self.clone_seconds = tts.get("cloneSeconds", [3, 30])

    def handle(self, request):
        op = request.get("op")
        handler = getattr(self, "%s_%s" % (self.role, op), None)
        if handler is None:
            raise ValueError("role %s has no operation %r" % (self.role, op))
        return handler(request)

    # role asr
    def asr_ready(self, request):
        self.language = short(request.get("language"))
        return {"ok": True, "device": self.device, "language": self.language}

    def asr_reset(self, request):
        self.stretches.reset()
        return {"ok": True}

    def asr_audio(self, request):
        pcm = base64.b64decode(request["pcm"], validate=True)
        if len(pcm) % 2:
            raise ValueError("PCM16 must hold whole samples")
        events = [{"text": self.stretches.describe(self.language), "isFinal": final}
                  for final in self.stretches.push(pcm)]
        return {"events": events}

    # role text
    def language_known(self, *codes):
        for code in codes:
            if short(code) not in self.languages:
                raise ValueError("language %s is not installed" % code)

    def text_ready(self, request):
        self.language_known(request.get("source") or "", request.get("target") or "")
        if request.get("tts") and not self.speakers:
            raise ValueError("no preset speakers installed")
        return {"ok": True, "device": self.device}

    def text_translate(self, request):
        source, target, text = short(request.get("source")), short(request.get("target")), request.get("text") or ""
        self.language_known(source, target)
        if source == target:
            return {"text": text}
        match = PATTERNS.get(source, PATTERNS["en"]).match(text.strip()) or PATTERNS["en"].match(text.strip())
        if match:
            return {"text": describe(int(match["n"]), float(match["s"]), int(match["db"]), target)}
        words = self.lexicon.get("%s>%s" % (source, target), {})
        parts = re.findall(r"\w+|\W+", text)
        return {"text": "".join(words.get(part.lower(), part) for part in parts)}

    def text_tts(self, request):
        speaker = request.get("speaker", 0)
        if not isinstance(speaker, int) or not 0 <= speaker < len(self.speakers):
            raise ValueError("speaker %r is not a preset" % speaker)
        pcm = tones(request.get("text") or "", self.speakers[speaker].get("pitch", 1.0), self.rate)
        return {"sampleRate": self.rate, "pcm": base64.b64encode(pcm).decode("ascii"), "device": self.device}

    # role tts
    def tts_ready(self, request):
        return {"ok": True, "device": self.device}

    def tts_tts(self, request):
        mode = request.get("mode") or "CustomVoice"
        if mode == "Clone":
            pitch = reference_pitch(request.get("referenceAudio"), self.clone_seconds)
        elif mode == "CustomVoice":
            voice = request.get("voice")
            if voice not in self.voices:
                raise ValueError("voice %r is not installed" % voice)
            pitch = self.voices[voice]
        else:
            raise ValueError("mode %r is unknown" % mode)
        pcm = tones(request.get("text") or "", pitch, self.rate)
        return {"sampleRate": self.rate, "pcm": base64.b64encode(pcm).decode("ascii"), "device": self.device}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--config", required=True)
    parser.add_argument("--role", required=True, choices=["asr", "text", "tts"])
    args = parser.parse_args()
    with open(args.config, encoding="utf-8") as handle:
        engine = Engine(json.load(handle), args.role)
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            request = json.loads(line)
            if not isinstance(request, dict):
                raise ValueError("request must be a JSON object")
            reply = engine.handle(request)
        except Exception as error:
            reply = {"error": "%s: %s" % (type(error).__name__, error)}
        sys.stdout.write(json.dumps(reply, ensure_ascii=False) + "\n")
        sys.stdout.flush()


if __name__ == "__main__":
    main()
