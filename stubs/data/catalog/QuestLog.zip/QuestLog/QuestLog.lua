QuestLog = {}
