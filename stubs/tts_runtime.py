#!/usr/bin/env python3
# STAND-IN for the Python of WelleTro's text-to-speech runtimes (Chatterbox and Qwen3-TTS), whose
# neural models, PyTorch and TorchAudio cannot be had here. Placed as <runtime>/venv/Scripts/python.exe
# (see README), it answers the calls that ChatterboxRuntimeService, QwenRuntimeService and
# NarrationForcedAlignmentService make of that Python:
#   -c "<compute or Perth probe>"    reports this stand-in's engine (espeak-ng, CPU only)
#   -m py_compile <script>           really compiles the script
#   <chatterbox bridge> --server     the Chatterbox worker protocol (WELTETEC_PROGRESS/RESPONSE lines)
#   <qwen bridge> --server           the Qwen worker protocol (WELTETEC_QWEN_STAGE/PROGRESS/RESPONSE lines)
#   <forced align script> <request>  word timings from the audio's speech energy
# Speech is made with espeak-ng and converted with ffmpeg; the embedded bridge scripts are not run.
import hashlib
import json
import os
import pathlib
import re
import shutil
import subprocess
import sys
import tempfile
import wave

RATE = 24000
WPM = 175
FFMPEG = shutil.which('ffmpeg') or 'ffmpeg'
ESPEAK = shutil.which('espeak-ng') or 'espeak-ng'

RATE_RE = re.compile(r'\[\[fcvs-rate:(?P<rate>0\.\d+|1(?:\.\d+)?)\]\](?P<body>.*?)\[\[/fcvs-rate\]\]', re.I | re.S)
GUIDE_RE = re.compile(r'\[\[fcvs-guide:(?P<id>[A-Za-z0-9_-]{8,80})\]\](?P<body>.*?)\[\[/fcvs-guide\]\]', re.I | re.S)
LOCK_RE = re.compile(r'\[\[fcvs-pron:(?P<id>[A-Za-z0-9_-]{8,80})\]\](?P<body>.*?)\[\[/fcvs-pron\]\]', re.I | re.S)
SUB_RE = re.compile(r'\[\[fcvs-sub:(?P<written>[A-Za-z0-9_-]{1,2048})\]\](?P<body>.*?)\[\[/fcvs-sub\]\]', re.I | re.S)
PUNCT_RE = re.compile(r'\[\[fcvs-punct:[A-Za-z0-9_-]{1,32}\]\]', re.I)
COLON_RE = re.compile(r'\[\[fcvs-colon-pause\]\]', re.I)
PIECE_RE = re.compile(r'\[\[fcvs-rate:(?P<r>0\.\d+|1(?:\.\d+)?)\]\](?P<rb>.*?)\[\[/fcvs-rate\]\]'
                      r'|\[\[fcvs-pron:(?P<lid>[A-Za-z0-9_-]{8,80})\]\](?P<lb>.*?)\[\[/fcvs-pron\]\]', re.I | re.S)
WORD_RE = re.compile(r"[A-Za-z0-9]+(?:['’-][A-Za-z0-9]+)*")
LANGUAGES = {'english': 'en', 'chinese': 'cmn', 'japanese': 'ja', 'korean': 'ko', 'german': 'de', 'french': 'fr',
             'russian': 'ru', 'portuguese': 'pt', 'spanish': 'es', 'italian': 'it', 'auto': 'en'}


def plain(text):
    text = COLON_RE.sub(';', PUNCT_RE.sub('', str(text or '')))
    text = SUB_RE.sub(lambda m: m.group('body'), text)
    for rx in (GUIDE_RE, LOCK_RE, RATE_RE):
        text = rx.sub(lambda m: m.group('body'), text)
    return text


def read_pcm(path):
    """Any audio file as 24 kHz mono 16-bit samples (bytes)."""
    with tempfile.TemporaryDirectory() as tmp:
        out = os.path.join(tmp, 'pcm.wav')
        subprocess.run([FFMPEG, '-v', 'error', '-y', '-i', str(path), '-ac', '1', '-ar', str(RATE), '-c:a', 'pcm_s16le', out], check=True)
        with wave.open(out, 'rb') as w:
            return w.readframes(w.getnframes())


def write_pcm(path, pcm):
    pathlib.Path(path).parent.mkdir(parents=True, exist_ok=True)
    with wave.open(str(path), 'wb') as w:
        w.setnchannels(1)
        w.setsampwidth(2)
        w.setframerate(RATE)
        w.writeframes(pcm)


def silence(ms):
    return b'\0\0' * int(RATE * max(0, ms) / 1000.0)


def speak(text, language, rate=1.0):
    text = re.sub(r'\s+', ' ', text).strip()
    if not text:
        return b''
    with tempfile.TemporaryDirectory() as tmp:
        out = os.path.join(tmp, 'speech.wav')
        for voice in dict.fromkeys([language or 'en', 'en']):
            done = subprocess.run([ESPEAK, '-v', voice, '-s', str(int(WPM * rate)), '-w', out, '--stdin'],
                                  input=text.encode('utf-8'), capture_output=True)
            if done.returncode == 0 and os.path.exists(out):
                return read_pcm(out)
        raise RuntimeError('espeak-ng could not speak: ' + done.stderr.decode('utf-8', 'replace').strip())


def cache_path(folder, namespace, key):
    if not folder or not namespace:
        return None
    return pathlib.Path(folder) / (hashlib.sha256((namespace + '\n' + key).encode('utf-8')).hexdigest()[:40] + '.wav')


def cached(folder, namespace, fallbacks, key):
    """(pcm or None, primary cache path); a hit under a fallback namespace is copied to the primary."""
    primary = cache_path(folder, namespace, key)
    for path in [primary] + [cache_path(folder, ns, key) for ns in fallbacks]:
        if path and path.exists():
            if primary and path != primary:
                shutil.copy2(path, primary)
            return read_pcm(path), primary
    return None, primary


def emit(prefix, payload):
    print(prefix + json.dumps(payload, ensure_ascii=True), flush=True)


# ---- Chatterbox worker ---------------------------------------------------------------------------

def take_key(text):
    return re.sub(r'\s+', ' ', plain(text)).strip().casefold()


def split_chunks(text, sentence_ms, paragraph_ms, dramatic_ms, replacement_keys):
    """Sentence chunks with the rest that follows each; an approved take spanning several sentences stays one chunk."""
    paragraphs = [p.strip() for p in re.split(r'\n\s*\n+', re.sub(r'\r\n?', '\n', text).strip()) if p.strip()]
    tokens = []
    for index, para in enumerate(paragraphs):
        compact = re.sub(r'\s+', ' ', para)
        sentences = [re.sub(r'\s+', ' ', x).strip() for x in re.findall(r'.+?(?:[.!?]+["\'”’)]*\s+|$)', para, flags=re.S) if x.strip()] or [compact]
        dramatic = len(sentences) == 1 and (compact[:1] in '"“‘\'' or compact.startswith(('...', '…')))
        for n, sentence in enumerate(sentences):
            gap = sentence_ms if n + 1 < len(sentences) else dramatic_ms if dramatic else paragraph_ms
            tokens.append((sentence, gap))
    chunks, i = [], 0
    while i < len(tokens):
        count = 1
        for end in range(i, len(tokens)):
            if take_key(' '.join(t[0] for t in tokens[i:end + 1])) in replacement_keys:
                count = end - i + 1
        chunks.append({'text': ' '.join(t[0] for t in tokens[i:i + count]), 'gap_ms': tokens[i + count - 1][1]})
        i += count
    if chunks:
        chunks[-1]['gap_ms'] = 0
    return chunks


def speak_marked(chunk, language, takes):
    """Speaks a provider chunk: rate markers change the speaking rate, an exact-audio lock splices its take."""
    chunk = COLON_RE.sub(';', PUNCT_RE.sub('', chunk))
    chunk = GUIDE_RE.sub(lambda m: m.group('body'), SUB_RE.sub(lambda m: m.group('body'), chunk))
    pcm, cursor = b'', 0
    for m in PIECE_RE.finditer(chunk):
        pcm += speak(chunk[cursor:m.start()], language)
        if m.group('lid') and takes.get(m.group('lid'), {}).get('mode') == 'exact':
            pcm += read_pcm(takes[m.group('lid')]['audio'])
        elif m.group('lid'):
            pcm += speak(m.group('lb'), language)
        else:
            pcm += speak(m.group('rb'), language, max(0.75, min(1.5, float(m.group('r')))))
        cursor = m.end()
    return pcm + speak(chunk[cursor:], language)


def chatterbox_request(req):
    request_id = str(req.get('id') or '')
    text = pathlib.Path(req['text_file']).read_text(encoding='utf-8')
    language = str(req.get('language') or 'en')
    replacements = {take_key(r.get('text')): r for r in req.get('replacement_takes') or []
                    if r.get('audio') and os.path.exists(r['audio'])}
    takes = {str(r.get('id')): r for r in req.get('pronunciation_takes') or [] if r.get('audio') and os.path.exists(r['audio'])}
    chunks = split_chunks(text, int(req.get('sentence_pause_ms', 260)), int(req.get('paragraph_pause_ms', 550)),
                          int(req.get('dramatic_pause_ms', 850)), replacements.keys())
    folder = req.get('chunk_cache_dir')
    if folder:
        os.makedirs(folder, exist_ok=True)
    fallbacks = [str(x).strip() for x in req.get('chunk_cache_fallback_namespaces') or [] if str(x or '').strip()]
    print(f'WELTETEC Chatterbox narration chunks: {len(chunks)} | stand-in espeak-ng voice={language} | '
          f'approved_takes={len(replacements)} | pronunciation_takes={len(takes)}', flush=True)
    total_units = sum(max(1, len(take_key(c['text']))) for c in chunks)
    done_units, pcm, timings = 0, b'', []
    for index, chunk in enumerate(chunks):
        replacement = replacements.get(take_key(chunk['text']))
        key = re.sub(r'\s+', ' ', chunk['text']).strip().casefold()
        fresh = False
        if replacement:
            part = read_pcm(replacement['audio'])
        else:
            part, primary = cached(folder, str(req.get('chunk_cache_namespace') or ''), fallbacks, key)
            if part is None:
                print(f'Generating chunk {index + 1}/{len(chunks)}: ' + ' '.join(plain(chunk['text']).split()), flush=True)
                part, fresh = speak_marked(chunk['text'], language, takes), True
                if primary:
                    write_pcm(primary, part)
        start = len(pcm) / 2 / RATE
        pcm += part
        timings.append({'text': chunk['text'], 'start_seconds': start, 'end_seconds': len(pcm) / 2 / RATE,
                        'replacement_take': bool(replacement),
                        'match_loudness_to_context': bool(replacement and replacement.get('match_loudness_to_context'))})
        pcm += silence(chunk['gap_ms'])
        units = max(1, len(take_key(chunk['text'])))
        done_units += units
        emit('WELTETEC_PROGRESS=', {'id': request_id, 'completed_chunks': index + 1, 'total_chunks': len(chunks),
                                    'completed_text_units': done_units, 'total_text_units': total_units,
                                    'current_chunk_text_units': units, 'generated_fresh': fresh})
    write_pcm(req['output'], pcm)
    return str(req['output']), timings


def chatterbox_server():
    print('WELTETEC_WORKER_READY=1', flush=True)
    for raw in sys.stdin:
        if not raw.strip():
            continue
        request_id = None
        try:
            req = json.loads(raw)
            request_id = str(req.get('id') or '')
            output, segments = chatterbox_request(req)
            emit('WELTETEC_RESPONSE=', {'id': request_id, 'ok': True, 'output': output, 'error': None, 'segments': segments})
        except Exception as exc:
            print(f'ERROR: {type(exc).__name__}: {exc}', file=sys.stderr, flush=True)
            emit('WELTETEC_RESPONSE=', {'id': request_id, 'ok': False, 'output': None, 'error': str(exc), 'segments': []})


# ---- Qwen worker ---------------------------------------------------------------------------------

def qwen_request(req):
    if str(req.get('action') or 'generate').lower() == 'warmup':
        emit('WELTETEC_QWEN_STAGE=', {'stage': 'Stand-in voice (espeak-ng) is ready.', 'preparation': True})
        return None, 0.0, []
    language = LANGUAGES.get(str(req.get('language') or 'English').lower(), 'en')
    blocks = []
    for block in req.get('blocks') or []:
        pauses = list(block.get('pause_ms') or [])
        rows = [(str(t or '').strip(), pauses[i] if i < len(pauses) else 0) for i, t in enumerate(block.get('texts') or [])]
        if any(t for t, _ in rows):
            blocks.append([(t, p) for t, p in rows if t])
    if not blocks:
        raise RuntimeError('Qwen request contains no synthesis text')
    folder = str(req.get('sentence_cache_dir') or '').strip()
    namespace = str(req.get('sentence_cache_namespace') or '').strip()
    if folder and namespace:
        os.makedirs(folder, exist_ok=True)
    fallbacks = [str(x).strip() for x in req.get('sentence_cache_fallback_namespaces') or [] if str(x or '').strip()]
    total_units = max(1, sum(max(1, len(t)) for b in blocks for t, _ in b))
    done_units, pcm, timings = 0, b'', []
    for index, block in enumerate(blocks):
        fresh_units = 0
        for n, (text, pause) in enumerate(block):
            part, primary = cached(folder, namespace, fallbacks, re.sub(r'\s+', ' ', text).strip().lower())
            if part is None:
                part = speak(text, language)
                fresh_units += max(1, len(text))
                if primary:
                    write_pcm(primary, part)
            start = len(pcm) / 2 / RATE
            pcm += part
            timings.append({'start_seconds': start, 'end_seconds': len(pcm) / 2 / RATE})
            done_units += max(1, len(text))
            if not (index == len(blocks) - 1 and n == len(block) - 1):
                pcm += silence(int(pause or 0))
        emit('WELTETEC_QWEN_PROGRESS=', {'completed_chunks': index + 1, 'total_chunks': len(blocks), 'completed_text_units': done_units,
                                         'total_text_units': total_units, 'current_chunk_text_units': fresh_units,
                                         'generated_fresh': fresh_units > 0, 'stage': f'Stand-in batch {index + 1}/{len(blocks)} complete.',
                                         'preparation': False})
    write_pcm(req['output'], pcm)
    return str(req['output']), len(pcm) / 2 / RATE, timings


def qwen_server():
    for raw in sys.stdin:
        if not raw.strip():
            continue
        req = None
        try:
            req = json.loads(raw)
            output, duration, segments = qwen_request(req)
            payload = {'id': req.get('id'), 'ok': True, 'error': None, 'output': output, 'duration_seconds': duration, 'segments': segments}
        except Exception as exc:
            print(f'{type(exc).__name__}: {exc}', file=sys.stderr, flush=True)
            payload = {'id': None if req is None else req.get('id'), 'ok': False, 'error': f'{type(exc).__name__}: {exc}',
                       'output': None, 'duration_seconds': 0, 'segments': []}
        print('WELTETEC_QWEN_RESPONSE=' + json.dumps(payload, ensure_ascii=False), flush=True)


# ---- Forced alignment ----------------------------------------------------------------------------

def align(request_path):
    """Places each cue's words on its voiced 10 ms frames in proportion to their letters; confidence is
    the share of a word's frames that carry speech."""
    req = json.loads(pathlib.Path(request_path).read_text(encoding='utf-8'))
    pcm = read_pcm(req['audio'])
    samples = memoryview(pcm).cast('h')
    frame = RATE // 100
    energy = [(sum(s * s for s in samples[i:i + frame]) / frame) ** 0.5 for i in range(0, len(samples) - frame + 1, frame)]
    threshold = max(60.0, max(energy, default=0) * 0.05)
    words, failed = [], []
    for cue in req['cues']:
        index, start, end = int(cue['index']), float(cue['start']), float(cue['end'])
        originals = WORD_RE.findall(cue['text'])
        voiced = [f for f in range(max(0, int(start * 100)), min(len(energy), int(end * 100) + 1)) if energy[f] >= threshold]
        if not originals or not voiced:
            failed.append({'cue_index': index, 'reason': 'no words' if not originals else 'no speech energy in cue'})
            continue
        weights = [len(w) for w in originals]
        total, before = sum(weights), 0
        for n, (word, weight) in enumerate(zip(originals, weights)):
            first = voiced[min(len(voiced) - 1, before * len(voiced) // total)]
            before += weight
            last = voiced[max(0, min(len(voiced), before * len(voiced) // total) - 1)]
            span = range(first, last + 1)
            confidence = sum(1 for f in span if energy[f] >= threshold) / max(1, len(span))
            words.append({'cue_index': index, 'word_index': n, 'word': word, 'start': first / 100.0,
                          'end': min(len(samples) / RATE, (last + 1) / 100.0), 'confidence': confidence, 'ok': True})
    with open(req['output'], 'w', encoding='utf-8') as f:
        json.dump({'words': words, 'failed_cues': failed}, f, ensure_ascii=False)
    print('WELTETEC_ALIGN_WORDS=' + str(len(words)), flush=True)
    print('WELTETEC_ALIGN_FAILED_CUES=' + str(len(failed)), flush=True)


def probe(code):
    """Answers a runtime probe with what this stand-in has: espeak-ng on the CPU, nothing to watermark."""
    if 'import perth' in code:
        print('WELTETEC_PERTH_WATERMARKER=ok', flush=True)
        return 0
    if 'import torch' not in code:
        print('The TTS stand-in answers only the runtime probes.', file=sys.stderr)
        return 2
    found = re.search(r'text-to-speech:\s*(\S+)', subprocess.run([ESPEAK, '--version'], capture_output=True, text=True).stdout)
    version = found.group(1) if found else 'unknown'
    for key in re.findall(r"print\('([A-Z_]+)='", code):
        value = ('espeak-ng ' + version if key.endswith('TORCH') else 'none' if key.endswith('CUDA')
                 else '0' if key.endswith('AVAILABLE') else '')
        print(f'{key}={value}', flush=True)
    return 0


def main(argv):
    if len(argv) >= 2 and argv[0] == '-c':
        return probe(argv[1])
    if len(argv) >= 3 and argv[:2] == ['-m', 'py_compile']:
        import py_compile
        py_compile.compile(argv[2], doraise=True)
        return 0
    script = os.path.basename(argv[0]) if argv else ''
    if 'forced_align' in script and len(argv) >= 2:
        align(argv[1])
    elif '--server' in argv and 'qwen' in script:
        qwen_server()
    elif '--server' in argv and 'chatterbox' in script:
        chatterbox_server()
    else:
        print('The TTS stand-in does not run ' + (script or 'an interactive session') + '.', file=sys.stderr)
        return 2
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))
