// El almacenamiento seguro y la confirmación de correo son estado del dispositivo (estático): las pruebas no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
