DorteriaLibs = {}
