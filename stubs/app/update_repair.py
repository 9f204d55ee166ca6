# Stand-in for the repair kit's updater (update_repair), another program: it only shows which
# entry point the launcher called, with the kit folder and the installation root.


def run(kit, root):
    print("update_repair stand-in: repair of", root, "with the kit in", kit)


def run_online(kit, root):
    print("update_repair stand-in: online update of", root, "with the kit in", kit)
