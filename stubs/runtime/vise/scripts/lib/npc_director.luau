stand-in for scripts/lib/npc_director.luau of the VISE runtime; the platform stand-in serves it
