DorteriaUI = {}
