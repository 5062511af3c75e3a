# NATI_ORCHESTRATOR_V5_1.ps1: orquestrador das tarefas da NATI.
