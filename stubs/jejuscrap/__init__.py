"""Stand-in for the FENMETOR engine `python -m jejuscrap serve`.

The real engine, a Python program that reads news lists and makes a scrap PDF (with a Claude
sign-in), cannot be had here. This small replacement, standard library only, answers the requests
that the app sends (src/engine-client.cs, src/Shell/WebScreen.cs) with values worked
out from each request. It is a stand-in, not the engine: see __main__.py.
"""
