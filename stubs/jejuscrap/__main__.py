"""Stand-in for the FENMETOR engine: `python -m jejuscrap serve`, one JSON object a line over
stdin/stdout, as src/engine-client.cs speaks it. Not the real engine: it keeps the article links
of the listing pages it is handed, and its make writes a plain PDF of the day's titles.

Home: JEJUSCRAP_HOME, else the current folder. Under it: outlets.json (the outlets to read, a
list of {"name", "outlet", "browse"}), data/ (the PDFs) and scrap/ (the kept articles, a file a day).
"""
import datetime
import html.parser
import json
import os
import pathlib
import re
import sys
import threading
import urllib.parse

CONTRACT = 1
PAGE_CAP = 30       # listing pages of one outlet it takes before it stops by itself
STEP_WAIT = 0.2     # a make's pause before each step: short, and long enough for a cancel to land
ARTICLE_WAIT = 0.01

HOME = os.path.abspath(os.environ.get("JEJUSCRAP_HOME") or os.getcwd())
DATA = os.path.join(HOME, "data")
SCRAP = os.path.join(HOME, "scrap")

_out = threading.Lock()
_store = threading.RLock()  # a day's file is read and written under it, so no read meets a half-written file
_running = {}       # request id -> the event its cancel sets


class Failure(Exception):
    def __init__(self, code, what, why="", how=""):
        super().__init__(what)
        self.error = {"code": code, "무엇이": what, "왜": why, "어떻게": how}


def send(message):
    line = json.dumps(message, ensure_ascii=False) + "\n"
    with _out:
        sys.stdout.buffer.write(line.encode("utf-8"))
        sys.stdout.buffer.flush()


def day_of(request):
    day = str(request.get("day") or "")
    try:
        datetime.date.fromisoformat(day)
    except ValueError:
        raise Failure("bad-day", "날짜를 알 수 없습니다", day, "yyyy-mm-dd 꼴로 보내십시오") from None
    return day


def load(day):
    try:
        with _store, open(os.path.join(SCRAP, day + ".json"), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {"articles": [], "why": []}


def save(day, kept):
    with _store, open(os.path.join(SCRAP, day + ".json"), "w", encoding="utf-8") as f:
        json.dump(kept, f, ensure_ascii=False, indent=1)


def outlets():
    try:
        with open(os.path.join(HOME, "outlets.json"), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return []


def page_uri(browse):
    """A browse that is not an absolute URL names a file under the home: its absolute file: URI."""
    if not browse or urllib.parse.urlsplit(browse).scheme:
        return browse
    return pathlib.Path(HOME, browse).resolve().as_uri()


class Links(html.parser.HTMLParser):
    """The page's links as (href, text); the one with rel="next" is the next page, not an article."""

    def __init__(self):
        super().__init__()
        self.links, self.next, self._text = [], None, None

    def handle_starttag(self, tag, attrs):
        if tag != "a" or not (a := dict(attrs)).get("href"):
            return
        if "next" in (a.get("rel") or "").split():
            self.next = self.next or a["href"]
            self._text = None
        else:
            self._text = []
            self.links.append((a["href"], self._text))

    def handle_data(self, data):
        if self._text is not None:
            self._text.append(data)

    def handle_endtag(self, tag):
        if tag == "a":
            self._text = None


def hello(request):
    if request.get("contract") != CONTRACT:
        raise Failure("contract", "앱과 엔진의 계약이 맞지 않습니다",
                      f"앱은 계약 {request.get('contract')}, 엔진은 계약 {CONTRACT}을 씁니다", "앱과 엔진을 같은 판으로 맞추십시오")
    return {"contract": CONTRACT, "engine": "jejuscrap 대역", "home": HOME, "data": DATA, "scrap": SCRAP}


def gaps(request):
    day = day_of(request)
    have = {a["outlet"] for a in load(day)["articles"]}
    return {"gaps": [{"name": o.get("name") or o["outlet"], "outlet": o["outlet"], "browse": page_uri(o.get("browse")), "first_page": 1}
                     for o in outlets() if o["outlet"] not in have]}


def listing(request):
    day, outlet, page = day_of(request), str(request.get("outlet") or ""), int(request.get("page") or 1)
    text = str(request.get("html") or "")
    links = Links()
    links.feed(text)
    links.close()
    if not links.links:
        return {"result": {"error": f"{page}쪽에 기사 링크가 없습니다"}}
    base = page_uri(next((o.get("browse") or "" for o in outlets() if o["outlet"] == outlet), ""))
    found = {}
    for href, words in links.links:
        title = " ".join("".join(words).split())
        url = urllib.parse.urljoin(base, href)
        found[url] = found.get(url) or title
    with _store:
        kept = load(day)
        known = {a["url"] for a in kept["articles"]}
        new = [{"outlet": outlet, "title": title, "url": url, "reasons": [] if title else ["제목이 없습니다"], "human": None}
               for url, title in found.items() if url not in known]
        if new:
            kept["articles"] += new
            save(day, kept)
    if new:
        send({"event": "changed", "day": day, "what": "articles"})
    dates = re.findall(r"(?<!\d)\d{4}-\d{2}-\d{2}(?!\d)", text)
    capped = page >= PAGE_CAP
    return {"result": {"found": len(found), "new": len(new), "oldest": min(dates) if dates else None,
                       "next": urllib.parse.urljoin(base, links.next) if links.next and not capped else None,
                       "capped": capped}}


def stories(articles):
    """A title that several outlets carry is one story."""
    outlets_of = {}
    for a in articles:
        if a["title"]:
            outlets_of.setdefault(a["title"], set()).add(a["outlet"])
    return [{"title": t, "outlets": sorted(o)} for t, o in outlets_of.items() if len(o) > 1]


def day_op(request):
    day = day_of(request)
    kept = load(day)
    return {"day": day, "articles": kept["articles"], "stories": stories(kept["articles"]), "status": {"why": kept["why"]}}


def record(day, why):
    with _store:
        kept = load(day)
        kept["why"] = why
        save(day, kept)
    send({"event": "changed", "day": day, "what": "made"})


def make(request):
    day, stop = day_of(request), _running[request.get("id")]
    articles = load(day)["articles"]
    steps = 3

    def step(index, label, done=0, total=0, wait=STEP_WAIT):
        if stop.wait(wait):
            raise Failure("cancelled", "만들기를 멈췄습니다", "멈추기를 눌렀습니다", "")
        send({"id": request.get("id"), "event": "progress",
              "progress": {"index": index, "steps": steps, "done": done, "total": total, "label": label}})

    step(1, "기사 모으기")
    if not articles:
        stopped = {"무엇이": f"{day} 기사가 없습니다", "왜": "모아 둔 기사가 하나도 없습니다",
                   "어떻게": "[새 판 만들기]로 기사 목록부터 읽으십시오"}
        record(day, [stopped])
        return {"exit": 1, "result": {"stopped": stopped}}
    for n in range(1, len(articles) + 1):
        step(2, "기사 정리", n, len(articles), ARTICLE_WAIT)
    step(3, "PDF 쓰기")
    made = day + ".pdf"
    try:
        write_pdf(os.path.join(DATA, made), day, articles)
        why, code = [], 0
    except OSError as e:
        why, code = [{"무엇이": "PDF: 쓰지 못했습니다", "왜": str(e), "어떻게": "PDF를 연 프로그램을 닫고 다시 만드십시오"}], 2
    record(day, why)
    return {"made": made, "exit": code}


def write_pdf(path, day, articles):
    """A4 pages of the day's titles, in a Korean font that PDF readers supply (not embedded)."""
    lines = [f"{day} 스크랩, 기사 {len(articles)}건", ""] + [f"{a['outlet']} - {a['title'] or a['url']}" for a in articles]
    pages = [lines[i:i + 48] for i in range(0, len(lines), 48)]

    def hex16(s):
        return "<" + "".join(f"{ord(c) if ord(c) < 0x10000 else 0x3F:04X}" for c in s) + ">"

    objects = [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [%s] /Count %d >>" % (" ".join(f"{6 + 2 * i} 0 R" for i in range(len(pages))), len(pages)),
        "<< /Type /Font /Subtype /Type0 /BaseFont /HYGoThic-Medium /Encoding /UniKS-UCS2-H /DescendantFonts [4 0 R] >>",
        "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /HYGoThic-Medium /FontDescriptor 5 0 R /W [1 95 500]"
        " /CIDSystemInfo << /Registry (Adobe) /Ordering (Korea1) /Supplement 1 >> >>",
        "<< /Type /FontDescriptor /FontName /HYGoThic-Medium /Flags 4 /FontBBox [-6 -145 1003 880]"
        " /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >>",
    ]
    for page in pages:
        text = "BT /F1 11 Tf 15 TL 50 800 Td " + " ".join(hex16(line) + " Tj T*" for line in page) + " ET"
        objects.append("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >>"
                       f" /Contents {len(objects) + 2} 0 R >>")
        objects.append(f"<< /Length {len(text)} >>\nstream\n{text}\nendstream")
    out, offsets = bytearray(b"%PDF-1.4\n"), []
    for n, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += f"{n} 0 obj\n{body}\nendobj\n".encode("ascii")
    xref = len(out)
    out += f"xref\n0 {len(objects) + 1}\n0000000000 65535 f \n".encode("ascii")
    out += "".join(f"{o:010d} 00000 n \n" for o in offsets).encode("ascii")
    out += f"trailer\n<< /Size {len(objects) + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n".encode("ascii")
    with open(path, "wb") as f:
        f.write(out)


def days(request):
    held = sorted(n[:-5] for n in os.listdir(SCRAP) if re.fullmatch(r"\d{4}-\d{2}-\d{2}\.json", n))
    return {"days": [{"day": d, "articles": len(load(d)["articles"]), "pdf": os.path.exists(os.path.join(DATA, d + ".pdf"))}
                     for d in held]}


def cancel(request):
    target = str(request.get("target") or "")
    if target not in _running:
        raise Failure("not-running", "멈출 요청이 없습니다", f"요청 {target}은 돌고 있지 않습니다", "")
    _running[target].set()
    return {"target": target}


def claude(request):
    # Claude's sign-in and update are a sign-in service: the stand-in does not rebuild them.
    raise Failure("claude", f"Claude {request.get('do') or ''}을(를) 할 수 없습니다",
                  "이 엔진은 대역이라 Claude에 로그인하지 않습니다", "진짜 엔진을 설치하십시오")


OPS = {"hello": hello, "gaps": gaps, "listing": listing, "day": day_op, "make": make,
       "cancel": cancel, "days": days, "claude": claude}


def handle(request):
    rid = request.get("id")
    _running[rid] = threading.Event()
    try:
        op = OPS.get(request.get("op"))
        if op is None:
            raise Failure("unknown-op", f"모르는 요청: {request.get('op')}", "", "")
        reply = {"id": rid, "ok": True, **op(request)}
    except Failure as f:
        reply = {"id": rid, "ok": False, "error": f.error}
    except Exception as e:  # the app shows it, with the engine's own words as the detail
        reply = {"id": rid, "ok": False, "error": {"code": "engine", "무엇이": f"{request.get('op')} 중 엔진에서 오류가 났습니다",
                                                   "왜": type(e).__name__, "어떻게": "", "detail": str(e)}}
    finally:
        _running.pop(rid, None)
    send(reply)


def main():
    if sys.argv[1:] != ["serve"]:
        sys.exit("usage: python -m jejuscrap serve")
    os.makedirs(DATA, exist_ok=True)
    os.makedirs(SCRAP, exist_ok=True)
    for raw in sys.stdin.buffer:       # ends when stdin closes
        try:
            request = json.loads(raw)
        except ValueError:
            continue
        if isinstance(request, dict):
            threading.Thread(target=handle, args=(request,), daemon=True).start()


if __name__ == "__main__":
    main()
