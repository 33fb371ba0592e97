DSL : Notify
	Message : ""
Template
	Raise
		Pay.Notice : 1
			Note : Message
