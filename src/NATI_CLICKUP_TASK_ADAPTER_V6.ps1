# NATI_CLICKUP_TASK_ADAPTER_V6.ps1: adaptador de tarefas do ClickUp.
