stand-in for scripts/lib/vise_helpers.luau of the VISE runtime; the platform stand-in serves it
