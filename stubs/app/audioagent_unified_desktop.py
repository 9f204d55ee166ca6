# Stand-in for the AudioArk desktop program, another program that the launcher starts: it only
# shows that it was started, and with which arguments.
import sys

print("audioagent_unified_desktop stand-in started with arguments:", sys.argv[1:])
