# Shared helper for the stand-ins in stubs/bin (sourced by them; it stands in for no Windows program).
# record ARGS...: appends one line to the file named by $EVTEZO_STUB_LOG (nothing if unset/empty):
#   <program name><TAB><arg 1><TAB><arg 2>...
# Inside a field, backslash, tab, CR and newline are written as \\ \t \r \n, so a reader splits
# the line on tabs and then undoes those four escapes.
record() {
    [ -n "${EVTEZO_STUB_LOG:-}" ] || return 0
    awk 'BEGIN {
        line = ""
        for (i = 1; i < ARGC; i++) {
            s = ARGV[i]; out = ""
            for (j = 1; j <= length(s); j++) {
                c = substr(s, j, 1)
                if (c == "\\") c = "\\\\"
                else if (c == "\t") c = "\\t"
                else if (c == "\n") c = "\\n"
                else if (c == "\r") c = "\\r"
                out = out c
            }
            line = (i == 1) ? out : line "\t" out
        }
        print line
        exit
    }' "${0##*/}" "$@" >>"$EVTEZO_STUB_LOG" 2>/dev/null || true
}
